// Stand-in de norvaria.com : les routes que le connecteur appelle, pour un seul compte, sur 127.0.0.1.
//   Site --port 5080 --cle brinovio_... --email ... --code ... --depots dossier
// Il relie un poste au compte (la page /revit tient lieu de l'accord de l'utilisateur connecte), ouvre des sessions,
// recoit les maquettes par tranches dans le dossier des depots, lit l'export a la fin, tient les demandes de l'IA
// (attente longue de la veille) et leurs refus.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

namespace Site;

public static class SiteNorvaRia
{
    private sealed class Depot
    {
        public string Etat = "attente";
        public long Recu, Total;
        public string? Fichier, Nom, Lien, JetonIa, Message;
    }

    public static void Main(string[] args) => Construire(args).Run();

    public static WebApplication Construire(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        var conf = builder.Configuration;
        builder.WebHost.UseUrls("http://127.0.0.1:" + (conf["port"] ?? "5080"));
        var app = builder.Build();

        string cle = conf["cle"] ?? throw new ArgumentException("--cle manque"), email = conf["email"] ?? "", code = conf["code"] ?? "";
        var dossier = Path.GetFullPath(conf["depots"] ?? "depots");
        var sessions = new ConcurrentDictionary<string, bool>();
        var liaisons = new ConcurrentDictionary<string, DateTime>();
        var liees = new ConcurrentDictionary<string, bool>();
        var depots = new ConcurrentDictionary<string, Depot>();
        var demandes = Channel.CreateUnbounded<string>();
        DateTime? veille = null;

        static string Jeton() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        static IResult Erreur(int statut, string detail) => Results.Json(new { detail }, statusCode: statut);
        bool Titulaire(HttpRequest r) => r.Headers.Authorization.ToString() == "Bearer " + cle;
        bool Autorise(HttpRequest r) => Titulaire(r) || (r.Cookies.TryGetValue("session", out var s) && sessions.ContainsKey(s));
        IResult Refus(HttpRequest r)
        {
            Console.WriteLine($"[site] clé refusée : {r.Method} {r.Path}");
            return Erreur(401, "Clé refusée.");
        }
        string NouveauDepot()
        {
            var jeton = Jeton();
            depots[jeton] = new Depot();
            return jeton;
        }

        app.MapGet("/api/revit/etat", (HttpRequest r) =>
        {
            if (!Titulaire(r)) return Refus(r);
            var secondes = veille is { } v ? (int?)(DateTime.UtcNow - v).TotalSeconds : null;
            return Results.Json(new { email, code, revit_en_veille = secondes < 60, secondes_depuis_veille = secondes });
        });

        app.MapGet("/api/revit/liaison/{id}", (string id) =>
        {
            var debut = liaisons.GetOrAdd(id, DateTime.UtcNow);
            if (liees.ContainsKey(id)) return Results.Json(new { etat = "liee", cle });
            return Results.Json(new { etat = DateTime.UtcNow - debut > TimeSpan.FromMinutes(15) ? "expiree" : "attente" });
        });

        app.MapGet("/revit", (string liaison) =>
        {
            liaisons.TryAdd(liaison, DateTime.UtcNow);
            liees[liaison] = true;
            Console.WriteLine($"[site] liaison {liaison} : reliée au compte {email}");
            return Results.Content("<html><body><p>NorvaRia : ce poste Revit est relié à votre compte.</p></body></html>", "text/html; charset=utf-8");
        });

        app.MapPost("/api/revit/session", (HttpRequest r) =>
        {
            if (!Titulaire(r)) return Refus(r);
            var session = Jeton();
            sessions[session] = true;
            return Results.Json(new { biscuit = "session=" + session });
        });

        app.MapPost("/api/revit/depot", (HttpRequest r) => Autorise(r) ? Results.Json(new { jeton_depot = NouveauDepot() }) : Refus(r));

        app.MapPost("/api/ia/depot/{jeton}/tranche", async (HttpRequest r, string jeton, long debut, long total, string nom) =>
        {
            if (!Autorise(r)) return Refus(r);
            if (!depots.TryGetValue(jeton, out var d)) return Erreur(404, "Dépôt inconnu.");
            if (debut > d.Recu) return Erreur(409, $"Tranche à {debut} alors que {d.Recu} octets sont arrivés.");
            Directory.CreateDirectory(Path.Combine(dossier, jeton));
            d.Fichier = Path.Combine(dossier, jeton, Path.GetFileName(nom));
            d.Total = total;
            d.Etat = "reception";
            await using (var f = new FileStream(d.Fichier, FileMode.OpenOrCreate, FileAccess.Write))
            {
                f.Position = debut;
                await r.Body.CopyToAsync(f);
                d.Recu = Math.Max(d.Recu, f.Position);
            }
            return Results.Json(new { recu = d.Recu });
        });

        app.MapPost("/api/ia/depot/{jeton}/fin", (HttpRequest r, string jeton) =>
        {
            if (!Autorise(r)) return Refus(r);
            if (!depots.TryGetValue(jeton, out var d)) return Erreur(404, "Dépôt inconnu.");
            if (d.Fichier == null || d.Recu != d.Total) return Erreur(409, $"{d.Recu} octets reçus sur {d.Total}.");
            try
            {
                using var gz = new GZipStream(File.OpenRead(d.Fichier), CompressionMode.Decompress);
                d.Nom = JsonDocument.Parse(gz).RootElement.GetProperty("maquette").GetString();
                d.Lien = $"{r.Scheme}://{r.Host}/maquettes/{jeton}";
                d.JetonIa = Jeton();
                d.Etat = "depose";
            }
            catch (Exception e) when (e is InvalidDataException or JsonException or KeyNotFoundException or InvalidOperationException)
            {
                d.Message = "Ce fichier n'est pas un export lisible : " + e.Message;
                d.Etat = "echec";
            }
            Console.WriteLine($"[site] dépôt {jeton} : {d.Etat} {d.Nom ?? d.Message} ({d.Recu} octets)");
            return Results.Json(new { etat = d.Etat });
        });

        app.MapGet("/api/ia/depot/{jeton}", (HttpRequest r, string jeton) =>
        {
            if (!Autorise(r)) return Refus(r);
            if (!depots.TryGetValue(jeton, out var d)) return Erreur(404, "Dépôt inconnu.");
            return Results.Json(new { etat = d.Etat, lien = d.Lien, jeton_ia = d.JetonIa, nom = d.Nom, message = d.Message });
        });

        app.MapGet("/api/revit/demandes", async (HttpRequest r, int? attente, CancellationToken fin) =>
        {
            if (!Titulaire(r)) return Refus(r);
            veille = DateTime.UtcNow;
            using var delai = CancellationTokenSource.CreateLinkedTokenSource(fin);
            delai.CancelAfter(TimeSpan.FromSeconds(attente ?? 20));
            try { return Results.Json(new { jeton_depot = await demandes.Reader.ReadAsync(delai.Token) }); }
            catch (OperationCanceledException) { return Results.Json(new { }); }
        });

        app.MapPost("/api/revit/demandes/{jeton}/refus", async (HttpRequest r, string jeton) =>
        {
            if (!Titulaire(r)) return Refus(r);
            if (!depots.TryGetValue(jeton, out var d)) return Erreur(404, "Dépôt inconnu.");
            using var corps = await JsonDocument.ParseAsync(r.Body);
            d.Message = corps.RootElement.GetProperty("message").GetString();
            d.Etat = "echec";
            Console.WriteLine($"[site] dépôt {jeton} refusé par Revit : {d.Message}");
            return Results.Json(new { etat = d.Etat });
        });

        app.MapPost("/api/ia/demandes", (HttpRequest r) =>
        {
            if (!Titulaire(r)) return Refus(r);
            var jeton = NouveauDepot();
            demandes.Writer.TryWrite(jeton);
            return Results.Json(new { jeton_depot = jeton });
        });

        return app;
    }
}
