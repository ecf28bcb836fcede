/*
 * Drives the full batch export by writing a request file into the shared requests folder, running
 * GestionnaireDemandes once, then inspecting the new output folder it creates under exports.
 * Maquette writes an edited copy of the sample model; Demander records the existing output
 * folders, runs the handler, checks that the request file was consumed and returns the one new
 * folder. The tests cover model discovery, plain exports, seam welding, IFC per domain, upgrading
 * older models with their dialogs and errors, showing and colouring elements, opening a model, and
 * models that share a name.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalneVik;
using WelmeRex;

namespace Tests;

/// <summary>L'export complet : des demandes deposees dans C:\BRINOVIO\demandes, que GestionnaireDemandes execute.</summary>
public class ToutTests : Revit
{
    private static string Exports => Path.Combine(@"C:\BRINOVIO", "exports");

    /// <summary>Une copie de la maquette d'exemple, modifiee.</summary>
    private string Maquette(string chemin, Action<JsonObject>? changer = null)
    {
        var json = JsonNode.Parse(File.ReadAllText(Exemple))!.AsObject();
        changer?.Invoke(json);
        Directory.CreateDirectory(Path.GetDirectoryName(chemin)!);
        File.WriteAllText(chemin, json.ToJsonString());
        return chemin;
    }

    /// <summary>Depose la demande, la fait executer, et rend le dossier de sortie de cette execution.</summary>
    private static string Demander(UIApplication ui, string demande)
    {
        // The folders present beforehand are remembered so the new one can be picked out; Single
        // fails if the run created none or more than one.
        var avant = Directory.Exists(Exports) ? Directory.GetDirectories(Exports).ToHashSet() : new HashSet<string>();
        Directory.CreateDirectory(Path.Combine(@"C:\BRINOVIO", "demandes"));
        File.WriteAllText(Path.Combine(@"C:\BRINOVIO", "demandes", "demande.txt"), demande);
        new GestionnaireDemandes().Execute(ui);
        // The handler must delete the request file it processed.
        Assert.Empty(Directory.GetFiles(Path.Combine(@"C:\BRINOVIO", "demandes")));
        return Directory.GetDirectories(Exports).Single(d => !avant.Contains(d));
    }

    [Fact]
    public void Sans_chemin_la_demande_prend_le_Bureau_et_les_Telechargements_sur_trois_niveaux()
    {
        var gardes = new[] { "Desktop/a.rvt", "Desktop/1/2/3/b.rvt", "Downloads/c.rvt" };
        // Excluded: four levels deep, a numeric .0003 suffix, names or folders containing backup,
        // names starting with ~$, and non-rvt files.
        foreach (var f in gardes.Concat(new[] { "Desktop/1/2/3/4/trop_loin.rvt", "Desktop/plan.0003.rvt", "Desktop/backup_plan.rvt",
                     "Desktop/~$plan.rvt", "Desktop/vieux_backup/d.rvt", "Desktop/note.txt" }))
            Maquette(Path.Combine(Dossier, f));

        // With no path in the request, the search covers Desktop and Downloads down to three
        // folder levels; order is ignored.
        Assert.Equal(gardes.Select(f => Path.Combine(Dossier, f)).Order(), BrinovioTout.Maquettes("IFC TOUT\n").Order());
        // Un chemin valable dans la demande suffit : rien d'autre n'est cherche.
        var seul = Maquette(Path.Combine(Dossier, "ailleurs", "e.rvt"));
        // The quoted path is taken without its quotes, the missing absente.rvt is dropped, and the
        // keyword line is not read as a path.
        Assert.Equal(new[] { seul }, BrinovioTout.Maquettes($"COUTURE\n\"{seul}\"\n{Dossier}/absente.rvt"));
    }

    [Fact]
    public void Une_demande_exporte_les_maquettes_qu_elle_nomme()
    {
        var a = Maquette(Path.Combine(Dossier, "m", "a.rvt"));
        // The corrompue flag makes the first open refuse the file, so the export retries with the
        // audit option, as the journal line below shows.
        var b = Maquette(Path.Combine(Dossier, "m", "b.rvt"), j => j["corrompue"] = true);
        // Bare paths, one per line with no keyword, form a plain export request.
        var sortie = Demander(Ouvrir(), $"{a}\n{b}\n");

        Assert.Equal(5, Lire(Path.Combine(sortie, "brinovio_a.json.gz")).GetProperty("bilan").GetProperty("pieces").GetInt32());
        Assert.True(File.Exists(Path.Combine(sortie, "brinovio_b.json.gz")));
        var journal = File.ReadAllText(Path.Combine(sortie, "journal.txt"));
        Assert.Contains("Revit demande un audit : nouvel essai avec l'option Audit", journal);
        // FINI.txt holds the counts and the output folder, with no trailing newline.
        Assert.Equal($"2 exportée(s), 0 échec(s). Dossier : {sortie}", File.ReadAllText(Path.Combine(sortie, "FINI.txt")));
    }

    [Fact]
    public void COUTURE_ecrit_les_faces_cousues_et_leurs_comptes()
    {
        var a = Maquette(Path.Combine(Dossier, "a.rvt"));
        var sortie = Demander(Ouvrir(), $"COUTURE\n{a}");

        var racine = Lire(Path.Combine(sortie, "brinovio_a__faces_cousues.json.gz"));
        Assert.Equal("faces_cousues", racine.GetProperty("decoupage").GetString());
        // The weld tolerance is 0.0005 ft in metres: 0.0005 × 0.3048 = 0.0001524 m.
        Assert.Equal(0.0005 * 0.3048, racine.GetProperty("bilan").GetProperty("tolerance_couture_m").GetDouble(), 12);
        // The sample has nothing to weld, so every count reported in the journal is zero.
        Assert.Equal(0, racine.GetProperty("bilan").GetProperty("points_soudes").GetInt32());
        Assert.Contains("couture : 0 points soudés, 0 mis à plat, 0 arêtes recoupées", File.ReadAllText(Path.Combine(sortie, "journal.txt")));
    }

    [Theory]
    [InlineData("VENTILATION", new[] { "OST_DuctCurves", "OST_DuctFitting", "OST_MechanicalEquipment" })]
    [InlineData("HYDRAULIQUE", new[] { "OST_MechanicalEquipment", "OST_PipeCurves" })]
    public void IFC_ne_garde_que_les_categories_du_domaine(string domaine, string[] categories)
    {
        // Maquette deja ouverte : le document vivant sert, et la vue ephemere n'y reste pas.
        var ui = Ouvrir(Exemple);
        var sortie = Demander(ui, $"IFC {domaine}\n{Exemple}");

        // The file is named after the model and the lowercase domain, e.g.
        // exemple_ventilation.ifc; each line's second space-separated token is a category.
        var lignes = File.ReadAllLines(Path.Combine(sortie, $"exemple_{domaine.ToLowerInvariant()}.ifc"));
        // The equipment category belongs to both domains, so it appears in both expected lists.
        Assert.Equal(categories, lignes.Select(l => l.Split(' ')[1]).Distinct().Order());
        // The collector counts every View3D in the document, so a leftover view would make two.
        Assert.Single(new FilteredElementCollector(ui.ActiveUIDocument!.Document).OfClass(typeof(View3D)));
        Assert.Contains($"vue « WelmeRex {domaine} »", File.ReadAllText(Path.Combine(sortie, "journal.txt")));
    }

    [Fact]
    public void Une_maquette_ancienne_a_sa_copie_et_la_liste_de_ses_modifications()
    {
        // Version 2023 makes the model older than the target, so it is upgraded to a copy, and the
        // listed dialogs and errors come up while it opens.
        var ancien = Maquette(Path.Combine(Bureau, "ancien.rvt"), j =>
        {
            j["version"] = "2023";
            j["dialogues"] = JsonNode.Parse("""
                [ { "id": "TaskDialog_Unresolved_References", "message": "Liens" }, { "id": "TaskDialog_Missing_Third_Party_Updater", "message": "Module" },
                  { "id": "TaskDialog_Save_File", "message": "Enregistrer ?", "boite": true }, { "id": "Autre", "message": "Info", "boite": true },
                  { "id": "TaskDialog_DocWarnDialog", "message": "Attention" }, { "id": "TaskDialog_Autre", "message": "Quoi" } ]
                """);
            // A warning to suppress, an error on 102 whose only resolution deletes it, and an
            // error on 301 offering delete and detach, which ends up detached.
            j["erreurs"] = JsonNode.Parse("""
                [ { "gravite": "Warning", "description": "Chevauchement", "elements": [101] },
                  { "gravite": "Error", "description": "Coude isolé", "elements": [102], "resolutions": ["DeleteElements"], "legende": "Supprimer" },
                  { "gravite": "Error", "description": "Centrale mal reliée", "elements": [301], "resolutions": ["DeleteElements", "DetachElements"] } ]
                """);
        });
        // An empty request searches the default folders, where ancien.rvt sits on the desktop.
        var sortie = Demander(Ouvrir(), "");

        var journal = File.ReadAllText(Path.Combine(sortie, "journal.txt"));
        foreach (var reponse in new[] { "Liens -> ignorer et continuer", "Module -> continuer avec le fichier", "Enregistrer ? -> ne pas enregistrer",
                     "Info -> OK", "Attention -> OK", "Quoi -> fermer", "1 avertissement(s) supprimé(s)", "(élément(s) 102) -> ABSENT de l'export" })
            Assert.Contains(reponse, journal);
        // Four pieces, because 102 was deleted during the upgrade.
        Assert.Equal(4, Lire(Path.Combine(sortie, "brinovio_ancien.json.gz")).GetProperty("bilan").GetProperty("pieces").GetInt32());
        var copie = Assert.Single(Directory.GetFiles(Path.Combine(@"C:\BRINOVIO", "maquettes_2025"), "ancien_*_2025.rvt"));
        Assert.Equal("2025", BasicFileInfo.Extract(copie).Format);
        // The change list sits beside the copy with a _modifs.txt suffix; its first line is
        // skipped and the rest must list the deleted 102 and the disconnected 301.
        var modifs = File.ReadAllLines(Path.ChangeExtension(copie, null) + "_modifs.txt");
        Assert.Equal(new[] { "Pièces SUPPRIMÉES par Revit (absentes de la copie) : 1", "   102", "Pièces DÉCONNECTÉES (gardées, liaison Revit retirée) : 1", "   301" }, modifs[1..]);

        // La fois suivante, la copie sert : plus de fenetres ni d'erreurs, et elle n'est pas reecrite.
        Thread.Sleep(1100);
        // This time the request names ancien.rvt directly.
        journal = File.ReadAllText(Path.Combine(Demander(Ouvrir(), ancien), "journal.txt"));
        Assert.Contains("copie 2025 : " + copie, journal);
        Assert.DoesNotContain("fenêtre", journal);
        Assert.DoesNotContain("copie 2025 enregistrée", journal);
    }

    [Fact]
    public void MONTRER_selectionne_et_colore_ce_qui_existe()
    {
        var ui = Ouvrir(Exemple);
        var sortie = Demander(ui, "MONTRER\nID 101 ROUGE\nID 301\nID 999 VERT\n");

        var uidoc = ui.ActiveUIDocument!;
        // Both the selection and the document's Montres list hold only the existing 101 and 301,
        // in request order.
        Assert.Equal(new long[] { 101, 301 }, uidoc.Selection.GetElementIds().Select(i => i.Value));
        Assert.Equal(new long[] { 101, 301 }, uidoc.Montres.Select(i => i.Value));
        var vue = uidoc.Document.ActiveView;
        // ROUGE sets the red channel of the projection line colour to 220; 301, given no colour,
        // gets no colour override.
        Assert.Equal(220, vue.GetElementOverrides(new ElementId(101)).ProjectionLineColor!.Red);
        Assert.Null(vue.GetElementOverrides(new ElementId(301)).ProjectionLineColor);
        Assert.Contains("ID 999 : absent de la maquette", File.ReadAllText(Path.Combine(sortie, "journal.txt")));
        // A show request writes montrer to FINI.txt instead of export counts.
        Assert.Equal("montrer", File.ReadAllText(Path.Combine(sortie, "FINI.txt")));
    }

    [Fact]
    public void OUVRIR_ouvre_la_maquette_et_montre_ses_elements()
    {
        var a = Maquette(Path.Combine(Dossier, "a.rvt"));
        var ui = Ouvrir();
        // OUVRIR opens the named file as the active document and then applies the ID lines; BLEU
        // gives a green channel of 90.
        var sortie = Demander(ui, $"OUVRIR\n{a}\nID 201 BLEU");

        var doc = ui.ActiveUIDocument!.Document;
        Assert.Equal("a", doc.Title);
        Assert.Contains(doc, ui.Application.Documents);
        Assert.Equal(90, doc.ActiveView.GetElementOverrides(new ElementId(201)).ProjectionLineColor!.Green);
        // Opening a model exports nothing.
        Assert.Empty(Directory.GetFiles(sortie, "*.json.gz"));
    }

    [Fact]
    public void MONTRER_garde_la_premiere_couleur_et_ne_repond_plus_aux_fenetres_des_demandes_suivantes()
    {
        var ui = Ouvrir(Exemple);
        // 101 is named twice: the first colour, ROUGE, is kept, and the element counts once in the
        // journal.
        var montrer = Demander(ui, "MONTRER\nID 101 ROUGE\nID 101 VERT");
        Assert.Equal(220, ui.ActiveUIDocument!.Document.ActiveView.GetElementOverrides(new ElementId(101)).ProjectionLineColor!.Red);
        Assert.Contains("1 élément(s) montré(s), 1 coloré(s)", File.ReadAllText(Path.Combine(montrer, "journal.txt")));

        // Dans la meme seconde, la demande suivante a son propre dossier, et ses fenetres ne vont qu'a son journal.
        var liens = Maquette(Path.Combine(Dossier, "liens.rvt"), j => j["dialogues"] = JsonNode.Parse("""[ { "id": "TaskDialog_Unresolved_References", "message": "Liens" } ]"""));
        var sortie = Demander(ui, liens);
        Assert.Contains("Liens -> ignorer et continuer", File.ReadAllText(Path.Combine(sortie, "journal.txt")));
        Assert.DoesNotContain("Liens", File.ReadAllText(Path.Combine(montrer, "journal.txt")));
    }

    [Fact]
    public void Deux_maquettes_de_meme_nom_gardent_chacune_leur_copie_et_leur_export()
    {
        // Two older models named plan.rvt; the downloads one lacks its first element, 101.
        Maquette(Path.Combine(Bureau, "plan.rvt"), j => j["version"] = "2023");
        Maquette(Path.Combine(Dossier, "Downloads", "plan.rvt"), j =>
        {
            j["version"] = "2023";
            j["elements"]!.AsArray().RemoveAt(0);
        });
        var sortie = Demander(Ouvrir(), "");

        // Both upgraded copies are kept under distinct names.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(@"C:\BRINOVIO", "maquettes_2025"), "plan_*_2025.rvt").Length);
        Assert.Equal(5, Lire(Path.Combine(sortie, "brinovio_plan.json.gz")).GetProperty("bilan").GetProperty("pieces").GetInt32());
        // The second export gets a _2 suffix; the piece counts, 5 and 4, tell the two files apart.
        Assert.Equal(4, Lire(Path.Combine(sortie, "brinovio_plan_2.json.gz")).GetProperty("bilan").GetProperty("pieces").GetInt32());
    }

    [Fact]
    public void CommandeTout_exporte_ce_que_tient_le_Bureau()
    {
        Maquette(Path.Combine(Bureau, "bureau.rvt"));
        // CommandeTout runs with no model open and exports what the default folders hold.
        Assert.Equal(Result.Succeeded, Lancer(new CommandeTout(), Ouvrir(), out _));

        Assert.Contains("[NorvaRia] 1 exportée(s), 0 échec(s).", Ecran.ToString());
        // The search is recursive because the file lands inside a new run folder under exports.
        Assert.Single(Directory.GetFiles(Exports, "brinovio_bureau.json.gz", SearchOption.AllDirectories));
    }
}
