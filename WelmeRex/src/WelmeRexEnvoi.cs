/*
 * Manages this machine's link to the remote site. It reads the site address and a DPAPI-protected
 * key from the user's AppData folder, queries connection and pairing state, exports the open model
 * to a temp file and uploads it. Transmettre uses the key to get a session cookie, opens or reuses
 * a deposit token, posts the file in chunks, closes the deposit, then polls until the site reports
 * it deposited or failed. Envoyer handles AI requests: it exports on the calling thread, then
 * hands the upload and temp-file deletion to a background task, or posts a refusal when export
 * fails. Two small commands open the send and connection windows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace WelmeRex;

/// <summary>L'envoi vers norvaria.com. La clé de l'extension reste sur l'ordinateur.</summary>
public static class BrinovioEnvoi
{
    public const string SiteParDefaut = "https://norvaria.com";
    /// <summary>
    /// 8,388,608 bytes; a 20,000,000-byte file goes as 8,388,608 + 8,388,608 + 3,222,784.
    /// </summary>
    private const int Tranche = 8 * 1024 * 1024; // 8 Mo par requête

    /// <summary>
    /// Roaming AppData folder holding the key, the optional site override and the journal.
    /// </summary>
    public static string Dossier => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorvaRia");
    private static string FichierCle => Path.Combine(Dossier, "cle.dat");
    private static string FichierSite => Path.Combine(Dossier, "site.txt");

    public static string Site()
    {
        // A trailing '/' is removed so later "site + /api/..." concatenations get one slash; any
        // read error, or a value not starting with "http", falls back to the default.
        try { if (File.Exists(FichierSite)) { var v = File.ReadAllText(FichierSite).Trim().TrimEnd('/'); if (v.StartsWith("http")) return v; } }
        catch (Exception) { }
        return SiteParDefaut;
    }

    public static string? LireCle()
    {
        try
        {
            if (!File.Exists(FichierCle)) return null;
            // DPAPI user scope means the file decrypts only for the same Windows user; a missing
            // file, failed decryption or any exception all yield null, read by callers as no key.
            var d = Dpapi.Dechiffrer(File.ReadAllBytes(FichierCle));
            return d == null ? null : Encoding.UTF8.GetString(d).Trim();
        }
        catch (Exception) { return null; }
    }

    public static void EcrireCle(string? cle)
    {
        Directory.CreateDirectory(Dossier);
        // A null or blank key deletes the stored file; otherwise the key is trimmed before
        // encryption and trimmed again in LireCle.
        if (string.IsNullOrWhiteSpace(cle)) { File.Delete(FichierCle); return; }
        File.WriteAllBytes(FichierCle, Dpapi.Chiffrer(Encoding.UTF8.GetBytes(cle.Trim())));
    }

    private static string Journal => Path.Combine(Dossier, "journal.txt");
    /// <summary>
    /// Errors are swallowed so logging can never break a caller.
    /// </summary>
    public static void Noter(string texte) { try { Directory.CreateDirectory(Dossier); File.AppendAllText(Journal, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + texte + Environment.NewLine); } catch (Exception) { } }

    public static void Ouvrir(string adresse)
    {
        // UseShellExecute lets the shell open an address with its default handler; failures are
        // only logged.
        try { Process.Start(new ProcessStartInfo(adresse) { UseShellExecute = true }); }
        catch (Exception e) { Noter("ouvrir " + adresse + " : " + e.Message); }
    }

    /// <summary>ce que sait le site de la clé et de ce poste</summary>
    public sealed class EtatConnexion
    {
        public bool SiteJoint;   // le site a répondu
        public bool CleValable;  // il reconnaît le titulaire
        public string Email = "";
        public string Code = "";
        public string Erreur = "";
        public bool Ecoute;          // la veille tourne
        /// <summary>
        /// Stays null when the site sends no numeric value.
        /// </summary>
        public int? Secondes;        // secondes depuis la dernière veille
    }

    /// <summary>Lit l'état de la connexion sur le site. Le délai reste court.</summary>
    public static async Task<EtatConnexion> LireEtat(string cle)
    {
        // Never throws: any failure ends up in Erreur, and the flags show how far the exchange
        // got.
        var e = new EtatConnexion();
        var site = Site();
        try
        {
            using var c = Client(site, cle);
            c.Timeout = TimeSpan.FromSeconds(15);
            var rep = await c.GetAsync(site + "/api/revit/etat");
            // Set before the status check, because any HTTP response means the site was reached.
            e.SiteJoint = true;
            // A 401 leaves CleValable false with an explanation; other error statuses throw inside
            // Json and reach the catch with SiteJoint already true.
            if (rep.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                e.Erreur = Textes.T("cle_refusee_raison");
                return e;
            }
            var j = Json(rep);
            e.CleValable = true;
            e.Email = j.TryGetProperty("email", out var email) ? email.GetString() : "";
            e.Code = j.TryGetProperty("code", out var code) ? code.GetString() : "";
            // Only the JSON literal true counts; a missing property or any other value gives
            // false.
            e.Ecoute = j.TryGetProperty("revit_en_veille", out var veille) && veille.ValueKind == JsonValueKind.True;
            if (j.TryGetProperty("secondes_depuis_veille", out var secondes) && secondes.ValueKind == JsonValueKind.Number)
                e.Secondes = secondes.GetInt32();
        }
        catch (Exception ex) { e.Erreur = ex.InnerException?.Message ?? ex.Message; }
        return e;
    }

    /// <summary>Un identifiant de liaison aléatoire, que le site relie ensuite à la clé du titulaire.</summary>
    public static string NouvelleLiaison()
    {
        // 24 random bytes encode to exactly 32 base64 characters without padding; replacing '+'
        // and '/' makes the result usable as a URL path segment.
        var b = new byte[24];
        RandomNumberGenerator.Fill(b);
        return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static async Task<(string etat, string cle)> LireLiaison(string ident)
    {
        var site = Site();
        try
        {
            // No bearer key is sent, since pairing happens before this machine has one.
            using var c = Client(site, null);
            c.Timeout = TimeSpan.FromSeconds(15);
            var j = Json(await c.GetAsync(site + "/api/revit/liaison/" + ident));
            var etat = j.TryGetProperty("etat", out var e) ? e.GetString() : "";
            var cle = j.TryGetProperty("cle", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
            return (etat, cle);
        }
        catch (Exception) { return ("attente", null); }
    }

    /// <summary>Exporte la maquette ouverte vers un fichier temporaire.</summary>
    public sealed class Export
    {
        /// <summary>
        /// A non-null Erreur marks failure, though Titre and Chemin may already be set.
        /// </summary>
        public string? Chemin, Titre, Erreur;
        public int Pieces;
        public double Secondes, Mo;
    }

    public static Export Exporter(UIApplication app)
    {
        var export = new Export();
        var doc = app.ActiveUIDocument?.Document;
        // Family documents are rejected as well as a missing model.
        if (doc == null || doc.IsFamilyDocument) { export.Erreur = Textes.T("sans_maquette"); return export; }
        export.Titre = doc.Title;
        // Reuses only the file name from WelmeRexCommand.Chemin and places the file in the temp
        // folder.
        export.Chemin = Path.Combine(Path.GetTempPath(), Path.GetFileName(WelmeRexCommand.Chemin(doc, "")));
        try
        {
            // Uses Decoupage.Faces, the tessellation the uploads share with the bench.
            var b = WelmeRexCommand.Exporter(app.Application, doc, Decoupage.Faces, export.Chemin);
            export.Pieces = b.Pieces; export.Secondes = b.Secondes;
            export.Mo = new FileInfo(export.Chemin).Length / 1e6;
            Noter($"export {doc.Title} : {b.Pieces} pièces en {b.Secondes:F0} s ({export.Mo:F0} Mo)");
        }
        catch (Exception e) { Noter("export : " + e); export.Erreur = Textes.T("export_echec", e.Message); }
        return export;
    }

    /// <summary>Une demande de l'IA : exporte la maquette active et la livre en arrière-plan.
    /// Si l'export échoue, le site apprend le refus au lieu d'attendre.</summary>
    public static string? Envoyer(UIApplication app, string? jetonDepot)
    {
        // The language must be chosen before any Textes.T call below.
        Textes.Choisir(app.Application.Language);
        Noter("demande de l'IA reçue");
        var cle = LireCle();
        var site = Site();
        // Returns short English status strings for the caller.
        if (string.IsNullOrEmpty(cle)) { Noter("demande de l'IA : aucune clé"); return "no key"; }

        // Export runs here rather than inside Task.Run because it reads the Revit document, which
        // must stay on the calling thread.
        var export = Exporter(app);
        if (export.Erreur != null)
        {
            // A family document still has a Document, so it takes the "Export failed" message
            // carrying the localized error.
            Refuser(site, cle, jetonDepot, app.ActiveUIDocument?.Document == null
                ? "No project is open in Revit. Ask the user to open the model, then ask again."
                : "Export failed in Revit: " + export.Erreur);
            return export.Erreur;
        }
        // Fire-and-forget: exceptions are only logged, and the temp file is deleted whether or not
        // the upload succeeds.
        _ = Task.Run(() =>
        {
            try { Transmettre(site, cle, jetonDepot, export.Chemin!, null); }
            catch (Exception e) { Noter("envoi (demande IA) : " + e); }
            finally { try { File.Delete(export.Chemin!); } catch (Exception) { } }
        });
        // Returned before the upload finishes.
        return "sending";
    }

    private static HttpClient Client(string site, string? cle, string? biscuit = null)
    {
        // A new client per call with cookies disabled, so the session cookie travels only in the
        // explicit Cookie header; any proxy gets the Windows default credentials.
        var c = new HttpClient(new HttpClientHandler { UseCookies = false, DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials })
        { Timeout = TimeSpan.FromMinutes(5) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("NorvaRia-Revit/1.0");
        if (cle != null) c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", cle);
        if (biscuit != null) c.DefaultRequestHeaders.Add("Cookie", biscuit);
        return c;
    }

    private static JsonElement Json(HttpResponseMessage r)
    {
        var corps = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        if (!r.IsSuccessStatusCode)
        {
            var detail = corps;
            // A JSON body with a "detail" string replaces the raw body, so a 404 with
            // {"detail":"x"} throws "404 x".
            try { detail = JsonDocument.Parse(corps).RootElement.GetProperty("detail").GetString(); } catch (Exception) { }
            throw new InvalidOperationException($"{(int)r.StatusCode} {detail}");
        }
        // An empty success body becomes "{}" so lookups simply miss, and Clone gives an element
        // independent of the parsed document.
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(corps) ? "{}" : corps).RootElement.Clone();
    }

    public sealed class Resultat { public string? Lien, JetonIa, Nom; }

    /// <summary>Envoie le fichier par tranches, chacune relancée jusqu'à trois fois, puis demande au site de l'assembler
    /// et attend, au plus une demi-heure, le lien de la maquette déposée.</summary>
    public static Resultat Transmettre(string site, string cle, string? jetonDepot, string chemin, Action<string, double>? avance)
    {
        string biscuit;
        // The key is used only for this session call; every later request carries the cookie
        // instead.
        using (var c = Client(site, cle))
            biscuit = Json(c.PostAsync(site + "/api/revit/session", null).Result).GetProperty("biscuit").GetString()!;

        using var cl = Client(site, null, biscuit);
        // A token supplied by an AI request is reused; otherwise a new deposit is opened.
        if (jetonDepot == null) jetonDepot = Json(cl.PostAsync(site + "/api/revit/depot", null).Result).GetProperty("jeton_depot").GetString()!;

        var nom = Path.GetFileName(chemin);
        var total = new FileInfo(chemin).Length;
        var tampon = new byte[Tranche];
        avance?.Invoke("envoi", 0);
        using (var f = File.OpenRead(chemin))
        {
            long envoye = 0;
            while (envoye < total)
            {
                // Reads at most one chunk or the remaining bytes; a zero read ends the loop early
                // if the file shrank.
                var n = f.Read(tampon, 0, (int)Math.Min(Tranche, total - envoye));
                if (n <= 0) break;
                var url = $"{site}/api/ia/depot/{jetonDepot}/tranche?debut={envoye}&total={total}&nom={Uri.EscapeDataString(nom)}";
                for (var essai = 1; ; essai++)
                {
                    // The same buffer is resent on retry: attempt 1 fails and waits 2 s, attempt 2
                    // waits 4 s, and a third failure escapes Transmettre because the filter is
                    // then false.
                    try { using var contenu = new ByteArrayContent(tampon, 0, n); Json(cl.PostAsync(url, contenu).Result); break; }
                    catch (Exception) when (essai < 3) { Thread.Sleep(2000 * essai); }
                }
                envoye += n;
                avance?.Invoke("envoi", (double)envoye / total);
            }
        }

        Json(cl.PostAsync(site + "/api/ia/depot/" + jetonDepot + "/fin", null).Result);
        // -1 falls outside the 0 to 1 fraction reported during upload and marks the preparation
        // phase.
        avance?.Invoke("preparation", -1);
        var limite = DateTime.Now.AddMinutes(30);
        // Polls every 2 s until the 30-minute deadline, about 900 polls at most; failed polls are
        // skipped, not fatal.
        while (DateTime.Now < limite)
        {
            Thread.Sleep(2000);
            JsonElement etat;
            try { etat = Json(cl.GetAsync(site + "/api/ia/depot/" + jetonDepot).Result); }
            catch (Exception) { continue; }
            string? Lire(string c) => etat.TryGetProperty(c, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var e = etat.TryGetProperty("etat", out var ev) ? ev.GetString() : "";
            // Without a "lien" string, the link falls back to the site's "/maquettes" page.
            if (e == "depose") return new Resultat { Lien = Lire("lien") ?? site + "/maquettes", JetonIa = Lire("jeton_ia"), Nom = Lire("nom") };
            if (e == "echec") throw new InvalidOperationException(etat.TryGetProperty("message", out var m) ? m.GetString() : "failed");
        }
        throw new TimeoutException("norvaria.com did not finish preparing the model within 30 minutes.");
    }

    private static void Refuser(string site, string cle, string? jetonDepot, string message)
    {
        if (cle == null) return;
        try
        {
            using var c = Client(site, cle);
            var corps = new StringContent(JsonSerializer.Serialize(new { message }), Encoding.UTF8, "application/json");
            // Waits up to 15 s and ignores the response, so a slow site never blocks the refusal
            // path for long.
            c.PostAsync(site + "/api/revit/demandes/" + jetonDepot + "/refus", corps).Wait(15000);
        }
        catch (Exception e) { Noter("refus : " + e.Message); }
    }
}

/// <summary>Envoie la maquette ouverte. La clé ne sort jamais de cette machine.</summary>
[Transaction(TransactionMode.ReadOnly)]
public class BrinovioEnvoyerCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        // The language is set before the window opens so its texts are localized.
        Textes.Choisir(data.Application.Application.Language);
        FenetreEnvoi.Lancer(data.Application);
        return Result.Succeeded;
    }
}

/// <summary>Ouvre la fenêtre de connexion de ce poste à norvaria.com.</summary>
[Transaction(TransactionMode.ReadOnly)]
public class BrinovioCleCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        // The language is set before the window opens, as in the send command.
        Textes.Choisir(data.Application.Application.Language);
        FenetreConnexion.Montrer(data.Application);
        return Result.Succeeded;
    }
}
