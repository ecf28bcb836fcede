/*
 * Exercises the upload and watch code against the site run by the SiteEnMarche fixture, which all
 * tests of a class share and which is checked through its routes and its depots folder. EnvoiTests
 * covers chunked transfer with progress, the connection state, device linking, encrypted key
 * storage, and Envoyer either delivering the open model or telling the site why it cannot.
 * VeilleTests starts the watch, whose external event only runs when the test pumps Revit's idle
 * time through Repos. Ouvrir, Exemple, Dossier and Ecran come from the Revit base class.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Autodesk.Revit.UI;
using DalneVik;
using WelmeRex;

namespace Tests;

public class EnvoiTests : Revit, IClassFixture<SiteEnMarche>
{
    private readonly SiteEnMarche _site;
    private string FichierCle => Path.Combine(BrinovioEnvoi.Dossier, "cle.dat");

    public EnvoiTests(SiteEnMarche site)
    {
        _site = site;
        site.Suivre();
    }

    [Fact]
    public void Transmettre_envoie_une_grosse_maquette_par_tranches_et_rend_son_lien()
    {
        var chemin = Path.Combine(Dossier, "brinovio_grosse.json.gz");
        // Random bytes barely compress, so 9,000,000 of them (12,000,000 base64 characters) keep
        // the gzip file above 8 MiB (8,388,608 bytes), forcing more than one tranche.
        using (var gz = new GZipStream(File.Create(chemin), CompressionLevel.Fastest))
            JsonSerializer.Serialize(gz, new { maquette = "grosse", bourrage = Convert.ToBase64String(RandomNumberGenerator.GetBytes(9_000_000)) });
        var total = new FileInfo(chemin).Length;
        Assert.True(total > 8 * 1024 * 1024);

        var avance = new List<double>();
        var r = BrinovioEnvoi.Transmettre(BrinovioEnvoi.Site(), SiteEnMarche.Cle, null, chemin, (phase, part) => { if (phase == "envoi") avance.Add(part); });

        Assert.Equal("grosse", r.Nom);
        Assert.StartsWith(_site.Url + "/maquettes/", r.Lien);
        Assert.NotEmpty(r.JetonIa!);
        // The expected list means progress is reported at 0, after each 8 MiB tranche as bytes
        // sent over total, and at 1. A file between 8 and 16 MiB, as here, gives exactly these
        // three values; for example, a 9,000,000-byte file gives 8388608 / 9000000, about 0.93.
        Assert.Equal(new[] { 0, 8.0 * 1024 * 1024 / total, 1 }, avance);
        // The site keeps the file name under a folder named by the jeton, and the stored bytes
        // must equal the source, which shows that every tranche landed at its offset.
        var depose = Directory.GetFiles(_site.Depots, "brinovio_grosse.json.gz", SearchOption.AllDirectories).Single();
        Assert.Equal(File.ReadAllBytes(chemin), File.ReadAllBytes(depose));
    }

    [Fact]
    public async Task La_connexion_reconnait_le_titulaire_refuse_une_autre_cle_et_rend_les_pannes()
    {
        var etat = await BrinovioEnvoi.LireEtat(SiteEnMarche.Cle);
        Assert.True(etat.SiteJoint && etat.CleValable);
        // Ecoute must be false here, since no watch is started in this class.
        Assert.Equal(("bureau@norvaria.test", "K7Q2", false), (etat.Email, etat.Code, etat.Ecoute));

        // A refused key still proves that the site answered, so SiteJoint stays true while
        // CleValable is false.
        var refus = await BrinovioEnvoi.LireEtat("brinovio_autre");
        Assert.True(refus.SiteJoint);
        Assert.False(refus.CleValable);
        Assert.Equal(Textes.T("cle_refusee_raison"), refus.Erreur);

        // La page de liaison, ouverte dans le navigateur, relie l'identifiant au compte.
        var ident = BrinovioEnvoi.NouvelleLiaison();
        // Before the page is opened, the liaison waits and carries no key; opening it marks the
        // liaison as linked, and the next read returns the account key.
        Assert.Equal(("attente", (string?)null), await BrinovioEnvoi.LireLiaison(ident));
        (await _site.Ia.GetAsync(_site.Url + "/revit?liaison=" + ident)).EnsureSuccessStatusCode();
        Assert.Equal(("liee", SiteEnMarche.Cle), await BrinovioEnvoi.LireLiaison(ident));

        // Un site en panne : son detail.
        using var panne = new HttpListener();
        // A bare HttpListener plays a site in maintenance; writing its address to site.txt makes
        // the next LireEtat call it.
        var adresse = $"http://127.0.0.1:{new Random().Next(20000, 40000)}/";
        panne.Prefixes.Add(adresse);
        panne.Start();
        File.WriteAllText(Path.Combine(BrinovioEnvoi.Dossier, "site.txt"), adresse);
        // LireEtat is started but not awaited, so its request is pending while the listener
        // accepts it and answers 503 with a JSON detail, which comes back as "503 maintenance".
        var lecture = BrinovioEnvoi.LireEtat(SiteEnMarche.Cle);
        var requete = await panne.GetContextAsync();
        requete.Response.StatusCode = 503;
        await requete.Response.OutputStream.WriteAsync("{\"detail\":\"maintenance\"}"u8.ToArray());
        requete.Response.Close();
        etat = await lecture;
        Assert.False(etat.CleValable);
        Assert.Equal("503 maintenance", etat.Erreur);
    }

    [Fact]
    public void La_cle_se_garde_chiffree_et_une_cle_vide_l_efface()
    {
        // Surrounding spaces and the newline are trimmed, and the saved file holds no plain copy
        // of the key.
        BrinovioEnvoi.EcrireCle("  " + SiteEnMarche.Cle + "\n");
        Assert.Equal(SiteEnMarche.Cle, BrinovioEnvoi.LireCle());
        Assert.DoesNotContain(SiteEnMarche.Cle, File.ReadAllText(FichierCle));

        // Bytes that do not decrypt make LireCle give null rather than throw.
        File.WriteAllBytes(FichierCle, RandomNumberGenerator.GetBytes(64));
        Assert.Null(BrinovioEnvoi.LireCle());

        // A blank key removes the file instead of saving an empty one.
        BrinovioEnvoi.EcrireCle(" ");
        Assert.False(File.Exists(FichierCle));
        Assert.Null(BrinovioEnvoi.LireCle());
    }

    [Fact]
    public void Envoyer_livre_la_maquette_active_ou_dit_au_site_pourquoi_non()
    {
        // This relies on no key being saved yet, so Envoyer answers "no key" at once.
        Assert.Equal("no key", BrinovioEnvoi.Envoyer(Ouvrir(), _site.DemandeIa()));

        BrinovioEnvoi.EcrireCle(SiteEnMarche.Cle);
        var sansMaquette = _site.DemandeIa();
        Assert.Equal("No model is open.", BrinovioEnvoi.Envoyer(Ouvrir(), sansMaquette));
        // The refusal also reaches the site: the dépôt turns to echec, with a message that starts
        // with the Revit-side explanation.
        var refus = _site.Depot(sansMaquette);
        Assert.Equal("echec", refus.GetProperty("etat").GetString());
        Assert.StartsWith("No project is open in Revit.", refus.GetProperty("message").GetString());

        var jeton = _site.DemandeIa();
        // "sending" comes back before the transfer ends, so the test then waits on the dépôt
        // itself.
        Assert.Equal("sending", BrinovioEnvoi.Envoyer(Ouvrir(Exemple), jeton));
        var depot = _site.Attendre(jeton);
        Assert.Equal(("depose", "exemple"), (depot.GetProperty("etat").GetString(), depot.GetProperty("nom").GetString()));
        Assert.Single(Directory.GetFiles(Path.Combine(_site.Depots, jeton), "brinovio_exemple.json.gz"));
    }
}

public class VeilleTests : Revit, IClassFixture<SiteEnMarche>
{
    private readonly SiteEnMarche _site;

    public VeilleTests(SiteEnMarche site)
    {
        _site = site;
        site.Suivre();
    }

    [Fact]
    public async Task La_veille_livre_la_maquette_demandee_et_met_une_cle_refusee_de_cote()
    {
        BrinovioEnvoi.EcrireCle(SiteEnMarche.Cle);
        var ui = Ouvrir(Exemple);
        // The watch gets an external event wrapping GestionnaireSite; Arreter in finally stops it
        // even when an assert fails, so it does not keep polling during later tests.
        VeilleDuSite.Demarrer(ExternalEvent.Create(new GestionnaireSite()));
        try
        {
            // La veille recoit la demande et leve son evenement ; Revit l'execute a son prochain instant libre.
            var jeton = _site.DemandeIa();
            var depot = _site.Attendre(jeton, ui.Repos);
            Assert.Equal(("depose", "exemple"), (depot.GetProperty("etat").GetString(), depot.GetProperty("nom").GetString()));
            // Ecoute is true now that the watch has polled the site for demands.
            Assert.True((await BrinovioEnvoi.LireEtat(SiteEnMarche.Cle)).Ecoute);

            // Une cle que le site refuse n'est essayee qu'une fois.
            BrinovioEnvoi.EcrireCle("brinovio_perimee");
            _site.DemandeIa();
            const string refus = "[site] clé refusée : GET /api/revit/demandes";
            // Polls the output captured in Ecran for up to 10 seconds until the first refusal
            // shows, then waits 1.5 seconds more so that any retry would be logged too.
            for (var fin = DateTime.Now.AddSeconds(10); DateTime.Now < fin && !Ecran.ToString().Contains(refus);) Thread.Sleep(100);
            Thread.Sleep(1500);
            // Splitting on the line gives one piece more than its occurrences, so [1..] holds one
            // element per refusal; a single refusal gives two pieces, and Single passes.
            Assert.Single(Ecran.ToString().Split(refus)[1..]);
        }
        finally { VeilleDuSite.Arreter(); }
    }
}
