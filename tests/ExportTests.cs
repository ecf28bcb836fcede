/*
 * Runs the add-in commands on the sample model and checks what they produce: the gzipped JSON
 * export on the desktop, the four partition variants, error counting when one element cannot be
 * read, failure with no open model, and how the command relay finds its module. Each test opens a
 * model with Ouvrir, runs a command with Lancer, reads the compressed JSON back with Lire and
 * checks console text through Ecran. The last test loads a copy of the connector by itself in its
 * own load context, so the module assembly beside the test binaries is not next to it.
 */
using System.Runtime.Loader;
using System.Text.Json;
using Autodesk.Revit.UI;
using DalneVik;

namespace Tests;

public class ExportTests : Revit
{
    [Fact]
    public void CommandeExporter_ecrit_la_geometrie_sur_le_Bureau()
    {
        Assert.Equal(Result.Succeeded, Lancer(new CommandeExporter(), Ouvrir(Exemple), out _));

        var racine = Lire(Path.Combine(Bureau, "brinovio_exemple.json.gz"));
        // Format version 5 is pinned, so a change to the export layout that bumps the version must
        // update this assertion.
        Assert.Equal(5, racine.GetProperty("version").GetInt32());
        // Keying by element id makes ToDictionary throw on duplicate ids, and the later lookups
        // for 101, 103 and 301 throw if a piece is missing.
        var pieces = racine.GetProperty("pieces").EnumerateArray().ToDictionary(p => p.GetProperty("id").GetInt64());
        // Le mur n'est pas dans la table des categories : cinq pieces sur six elements.
        Assert.Equal(new long[] { 101, 102, 103, 201, 301 }, pieces.Keys.Order());
        // Every piece needs a 22-character GUID made of digits, letters, underscore and dollar;
        // the next assertion pins the exact value for 101, so any change to the GUID source or
        // encoding shows up.
        Assert.All(pieces.Values, p => Assert.Matches("^[0-9A-Za-z_$]{22}$", p.GetProperty("guid").GetString()));
        Assert.Equal("2sHgHLw0D9gwNdPXQ$Wm7J", pieces[101].GetProperty("guid").GetString());

        var gaine = pieces[101];
        // 10 pieds le long de X : la fin de la gaine est a 3,048 m.
        var sommets = gaine.GetProperty("sommets").EnumerateArray().Select(v => v.GetDouble()).ToList();
        // Vertices form a flat x, y, z list, so every index divisible by 3 is an x coordinate; the
        // largest x must be 10 × 0.3048 = 3.048 m, to 9 decimal places.
        Assert.Equal(3.048, sommets.Where((_, i) => i % 3 == 0).Max(), 9);
        Assert.Equal(36, gaine.GetProperty("triangles").GetArrayLength());
        Assert.Equal(2, gaine.GetProperty("ports").GetArrayLength());
        var extrusion = gaine.GetProperty("extrusion");
        // The extrusion range, fin minus debut, must give the same 3.048 m, with exactly one
        // profile loop.
        Assert.Equal(3.048, extrusion.GetProperty("fin").GetDouble() - extrusion.GetProperty("debut").GetDouble(), 9);
        Assert.Single(extrusion.GetProperty("boucles").EnumerateArray());
        // Properties are positional arrays: index 1 is the name, index 2 the value in metres and
        // index 3 a lowercase label; First throws if no Longueur entry exists.
        var longueur = gaine.GetProperty("proprietes").EnumerateArray().First(p => p[1].GetString() == "Longueur");
        Assert.Equal(3.048, longueur[2].GetDouble(), 9);
        Assert.Equal("longueur", longueur[3].GetString());
        Assert.Equal("air", gaine.GetProperty("nature").GetString());
        Assert.Equal("IfcDuctSegment", gaine.GetProperty("ifc_table").GetProperty("entite").GetString());

        // Les deux gaines ont le meme type : ses proprietes ne viennent qu'avec la premiere.
        Assert.Equal(2, gaine.GetProperty("proprietes_type").GetArrayLength());
        // TryGetProperty checks that the key is left out entirely, not written as an empty array.
        Assert.False(pieces[103].TryGetProperty("proprietes_type", out _));
        // Pieces without an extrusion profile, such as 301, must omit the key.
        Assert.False(pieces[301].TryGetProperty("extrusion", out _));
        // The summary must agree with the piece list, and the console message repeats the same 5
        // and 60 with accented text.
        Assert.Equal(5, racine.GetProperty("bilan").GetProperty("pieces").GetInt32());
        Assert.Equal(60, racine.GetProperty("bilan").GetProperty("triangles").GetInt32());
        Assert.Contains("5 pièces exportées (60 triangles)", Ecran.ToString());
    }

    [Fact]
    public void CommandeDecoupages_ecrit_quatre_fichiers_et_un_bilan()
    {
        Assert.Equal(Result.Succeeded, Lancer(new CommandeDecoupages(), Ouvrir(Exemple), out _));

        // Each mode writes its own file, named with a double underscore and the mode, and records
        // that mode under decoupage.
        foreach (var nom in new[] { "faces", "solide", "grossier", "comme_ifc" })
            Assert.Equal(nom, Lire(Path.Combine(Bureau, $"brinovio_exemple__{nom}.json.gz")).GetProperty("decoupage").GetString());
        var ecran = Ecran.ToString();
        // Splitting on the banner and dropping the first chunk leaves one chunk per occurrence, so
        // all four runs must print a single summary block.
        Assert.Single(ecran.Split("[NorvaRia - banc]")[1..]);
        // The solide run must report the same 5 pieces and 60 triangles as the default export.
        Assert.Contains("solide : 5 pièces, 60 triangles", ecran);
        Assert.DoesNotContain("ÉCHEC", ecran);
    }

    [Fact]
    public void Une_piece_illisible_compte_une_erreur_et_le_fichier_reste_entier()
    {
        // Le nom du systeme du coude ne se lit pas en texte.
        var json = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Exemple))!;
        // Appends to the second element, id 102, a parameter declared as String whose value is the
        // number 12.
        json["elements"]![1]!["parametres"]!.AsArray().Add(System.Text.Json.Nodes.JsonNode.Parse("""{ "nom": "Système", "stockage": "String", "valeur": 12, "bip": "RBS_SYSTEM_NAME_PARAM" }"""));
        // The changed model goes under the test folder so the shared sample stays untouched; the
        // output name still follows the file name exemple.
        File.WriteAllText(Path.Combine(Dossier, "exemple.rvt"), json.ToJsonString());
        Assert.Equal(Result.Succeeded, Lancer(new CommandeExporter(), Ouvrir(Path.Combine(Dossier, "exemple.rvt")), out _));

        var racine = Lire(Path.Combine(Bureau, "brinovio_exemple.json.gz"));
        // Only 102 is dropped; the other pieces are still exported in the same order.
        Assert.Equal(new long[] { 101, 103, 201, 301 }, racine.GetProperty("pieces").EnumerateArray().Select(p => p.GetProperty("id").GetInt64()));
        // The unreadable piece is counted once in bilan.erreurs instead of stopping the export.
        Assert.Equal(1, racine.GetProperty("bilan").GetProperty("erreurs").GetInt32());
    }

    [Fact]
    public void Sans_maquette_ouverte_l_export_echoue()
    {
        // Ouvrir without a path leaves no model open; the command must return Failed and hand its
        // localized message back through the out parameter.
        Assert.Equal(Result.Failed, Lancer(new CommandeExporter(), Ouvrir(), out var message));
        Assert.Equal("Aucune maquette ouverte.", message);
    }

    [Fact]
    public void Le_relais_prend_le_module_du_banc_et_sans_module_montre_son_echec()
    {
        // Le connecteur seul, sans WelmeRex.dll a cote.
        var seul = Path.Combine(Dossier, "seul");
        Directory.CreateDirectory(seul);
        File.Copy(typeof(CommandeExporter).Assembly.Location, Path.Combine(seul, "DalneVik.dll"));
        // A separate collectible context keeps this copy apart from the connector already loaded
        // by the test project.
        var connecteur = new AssemblyLoadContext("seul", true).LoadFromAssemblyPath(Path.Combine(seul, "DalneVik.dll"));
        // The command is created by reflection and used through the Revit interface, because its
        // type is not the CommandeExporter type the test project references.
        var commande = (IExternalCommand)Activator.CreateInstance(connecteur.GetType("DalneVik.CommandeExporter", true)!)!;

        Assert.Equal(Result.Failed, Lancer(commande, Ouvrir(Exemple), out _));
        // The failure text is in English, with the Module introuvable reason after a newline.
        Assert.Contains("[NorvaRia] The add-in could not start:\nModule introuvable", Ecran.ToString());
        Assert.False(File.Exists(Path.Combine(Bureau, "brinovio_exemple.json.gz")));
        // Une demande sans module laisse sa trace.
        Directory.CreateDirectory(Path.Combine(@"C:\BRINOVIO", "demandes"));
        // A MONTRER request is dropped in the requests folder, then the isolated handler is run
        // directly on the open model.
        File.WriteAllText(Path.Combine(@"C:\BRINOVIO", "demandes", "d.txt"), "MONTRER");
        ((IExternalEventHandler)Activator.CreateInstance(connecteur.GetType("DalneVik.GestionnaireDemandes", true)!)!).Execute(Ouvrir(Exemple));
        // Without a module the handler writes one ECHEC_*.txt file under exports holding the
        // reason; Assert.Single fails if there are none or several.
        Assert.Contains("Module introuvable", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(@"C:\BRINOVIO", "exports"), "ECHEC_*.txt"))));

        // Ce que d'autres deposent sous C:\BRINOVIO ne se charge pas ; le banc de l'utilisateur passe avant le module d'a cote.
        Directory.CreateDirectory(Path.Combine(@"C:\BRINOVIO", "module"));
        File.WriteAllText(Path.Combine(@"C:\BRINOVIO", "module", "WelmeRex.dll"), "pas un module");
        // With only a file that is not an assembly in the shared module folder, the command must
        // still fail.
        Assert.Equal(Result.Failed, Lancer(commande, Ouvrir(Exemple), out _));
        // The per-user folder under LocalApplicationData; copying the real module from the test
        // output folder there makes the same isolated command succeed.
        var banc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRINOVIO", "module");
        Directory.CreateDirectory(banc);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "WelmeRex.dll"), Path.Combine(banc, "WelmeRex.dll"));
        Assert.Equal(Result.Succeeded, Lancer(commande, Ouvrir(Exemple), out _));
        Assert.True(File.Exists(Path.Combine(Bureau, "brinovio_exemple.json.gz")));
    }
}
