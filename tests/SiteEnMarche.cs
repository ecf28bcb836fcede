/*
 * Starts a real instance of the site on a local port for one test class, with a temporary folder
 * for uploads and an HTTP client that sends the fixed key as a bearer token. Suivre points the
 * workstation at this site by writing its URL to site.txt; DemandeIa creates an upload request and
 * returns its token, and Attendre polls that token until the upload is finished or has failed.
 * Dispose stops the site and deletes the upload folder.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using WelmeRex;

namespace Tests;

/// <summary>Le site de remplacement sur 127.0.0.1, un par classe de tests, et ce que l'IA lui demande.</summary>
public sealed class SiteEnMarche : IDisposable
{
    public const string Cle = "brinovio_essai";
    public readonly string Depots = Directory.CreateTempSubdirectory("depots").FullName;
    private readonly WebApplication _app;
    public readonly string Url;
    public readonly HttpClient Ia = new();

    public SiteEnMarche()
    {
        // Port 0 lets the OS pick a free port; the real address is known only after StartAsync,
        // which is why Url is read from Urls afterwards.
        _app = Site.SiteNorvaRia.Construire(new[] { "--port", "0", "--cle", Cle, "--email", "bureau@norvaria.test", "--code", "K7Q2", "--depots", Depots });
        _app.StartAsync().GetAwaiter().GetResult();
        Url = _app.Urls.First();
        Ia.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Cle);
    }

    /// <summary>Le poste suit ce site (le site.txt de NorvaRia, dans le $HOME du test).</summary>
    public void Suivre()
    {
        Directory.CreateDirectory(BrinovioEnvoi.Dossier);
        File.WriteAllText(Path.Combine(BrinovioEnvoi.Dossier, "site.txt"), Url + "/");
    }

    public string DemandeIa() =>
        Json(Ia.PostAsync(Url + "/api/ia/demandes", null).Result).GetProperty("jeton_depot").GetString()!;

    public JsonElement Depot(string jeton) => Json(Ia.GetAsync(Url + "/api/ia/depot/" + jeton).Result);

    /// <summary>Attend que le depot quitte l'attente et la reception.</summary>
    public JsonElement Attendre(string jeton, Action? pendant = null)
    {
        // Polls every 200 ms for up to 30 s, calling pendant on each round before reading the
        // state.
        for (var fin = DateTime.Now.AddSeconds(30); DateTime.Now < fin; Thread.Sleep(200))
        {
            pendant?.Invoke();
            var d = Depot(jeton);
            if (d.GetProperty("etat").GetString() is "depose" or "echec") return d;
        }
        throw new TimeoutException("Le dépôt " + jeton + " n'est pas arrivé.");
    }

    /// <summary>
    /// EnsureSuccessStatusCode throws on any non-success status, so a refused call fails the test;
    /// Clone lets the element outlive its JsonDocument.
    /// </summary>
    private static JsonElement Json(HttpResponseMessage r) =>
        JsonDocument.Parse(r.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result).RootElement.Clone();

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        Directory.Delete(Depots, true);
    }
}
