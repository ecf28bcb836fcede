/*
 * Exports Revit models in bulk without saving over them, choosing the .rvt files from a request
 * text or by scanning the Desktop and Downloads folders. Each model becomes a compressed geometry
 * file or an IFC file in a new folder under C:\BRINOVIO\exports. Executer parses the request
 * keywords and hooks the dialog and failure handlers for the whole run. It then opens, exports and
 * closes each model in turn, and every note rewrites journal.txt. The failure handler fills two
 * shared id lists, which Executer clears before each model and EnregistrerCopie writes out after
 * saving an upgraded working copy.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace WelmeRex;

/// <summary>Export complet sans rien toucher : les maquettes du disque, une demande, un .json.gz (ou un .ifc) par maquette.
///   Lignes de la demande : chemins .rvt (sinon tout le Bureau et les Téléchargements)
///   Reste : OUVRIR | MONTRER | ID n [ROUGE|VERT|BLEU|ORANGE] | COUTURE | IFC VENTILATION | IFC HYDRAULIQUE | IFC TOUT</summary>
public static partial class BrinovioTout
{
    public const string Racine = @"C:\BRINOVIO";
    /// <summary>
    /// Skips backup files when scanning, such as names like plan.0003.rvt, names starting with
    /// backup_ and names starting with ~$.
    /// </summary>
    private static readonly Regex Sauvegarde = new(@"\.\d{4}\.rvt$|^backup_|_backup$|^~\$");
    /// <summary>
    /// Category sets for the IFC filter: ExporterIfc always keeps CatCommunes, adds CatAir unless
    /// the domain is HYDRAULIQUE, and adds CatEau unless it is VENTILATION.
    /// </summary>
    private static readonly BuiltInCategory[] CatAir;
    private static readonly BuiltInCategory[] CatEau;
    private static readonly BuiltInCategory[] CatCommunes;

    /// <summary>Les maquettes demandées : celles de la ligne, sinon toutes les maquettes des dossiers habituels.</summary>
    public static List<string> Maquettes(string demande)
    {
        // Explicit paths win: each request line is trimmed and unquoted, and it is kept only if it
        // ends in .rvt and the file exists, so keyword lines such as OUVRIR or ID 12 are ignored
        // here.
        var liste = new List<string>();
        foreach (var ligne in (demande ?? "").Split('\n'))
        {
            var chemin = ligne.Trim().Trim('"');
            if (chemin.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase) && File.Exists(chemin)) liste.Add(chemin);
        }
        // The folder scan runs only when no line named an existing model; explicit paths are
        // returned as given, duplicates included.
        if (liste.Count > 0) return liste;
        var bureau = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // Downloads is taken as the folder of that name under the user profile.
        var telechargements = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        foreach (var racine in new[] { bureau, telechargements }) Chercher(racine, 0, liste);
        // One file can be reached twice when one root lies under the other, so the scan result is
        // deduplicated, ignoring case.
        return liste.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Les .rvt d'un dossier et de ses sous-dossiers (trois niveaux), sans les sauvegardes.</summary>
    private static void Chercher(string dossier, int niveau, List<string> liste)
    {
        // Depth 0 is the root itself, so the root and three levels of subfolders are read; a
        // folder at depth 4 returns at once.
        if (!Directory.Exists(dossier) || niveau > 3) return;
        // Any failure, such as a denied folder, silently ends the walk of that folder but keeps
        // the files already added.
        try
        {
            foreach (var fichier in Directory.GetFiles(dossier, "*.rvt"))
                if (!Sauvegarde.IsMatch(Path.GetFileName(fichier))) liste.Add(fichier);
            // Subfolders whose name ends in _backup are not entered.
            foreach (var sousDossier in Directory.GetDirectories(dossier))
                if (!Path.GetFileName(sousDossier).EndsWith("_backup", StringComparison.OrdinalIgnoreCase))
                    Chercher(sousDossier, niveau + 1, liste);
        }
        catch (Exception) { }
    }

    /// <summary>Exporte chaque maquette demandée (ou trouvée sur le Bureau et dans Téléchargements) et note tout dans journal.txt.</summary>
    public static string Executer(UIApplication uiapp, string demande)
    {
        var app = uiapp.Application;
        // Each run writes to its own folder named by the time to the second; a later run in the same second adds _2, then _3.
        var heure = Path.Combine(Racine, "exports", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        var sortie = heure;
        for (var n = 2; Directory.Exists(sortie); n++) sortie = heure + "_" + n;
        Directory.CreateDirectory(sortie);
        // The journal is kept in memory and the whole text is rewritten to journal.txt after every
        // note, so the file on disk is complete up to the last step; a failed write is ignored and
        // made good at the next note.
        var journal = new StringBuilder();
        void Noter(string t)
        {
            journal.AppendLine(DateTime.Now.ToString("HH:mm:ss") + "  " + t);
            try { File.WriteAllText(Path.Combine(sortie, "journal.txt"), journal.ToString()); } catch { }
        }
        var maquettes = Maquettes(demande);
        Noter($"{maquettes.Count} maquette(s) : " + string.Join(" ; ", maquettes.Select(Path.GetFileName)));
        Noter("module : " + typeof(BrinovioTout).Assembly.GetName().Version + ", fichier version 4");
        var supprimes = new List<long>();                             // éléments effacés pour résoudre une erreur
        var deconnectes = new List<long>();                           // gardés, mais retire leur liaison Revit
        // Both handlers live for the whole run and share the two id lists with RepondreAuxErreurs;
        // each exit path below removes them in a finally block.
        EventHandler<DialogBoxShowingEventArgs> dialogue = (_, e) => Repondre(e, Noter);
        EventHandler<FailuresProcessingEventArgs> erreurs = (_, e) => RepondreAuxErreurs(e, Noter, supprimes, deconnectes);
        uiapp.DialogBoxShowing += dialogue;
        app.FailuresProcessing += erreurs;
        var faits = 0;
        var manques = 0;
        // OUVRIR and MONTRER count only when the request begins with them, while ID, COUTURE and
        // IFC lines are looked for on any line.
        var ouvrir = (demande ?? "").TrimStart().StartsWith("OUVRIR", StringComparison.OrdinalIgnoreCase);
        // Every ID line is taken, with or without a colour: "ID 1234 ROUGE" and "ID 55" give ids
        // 1234 and 55, with a colour only for 1234.
        var ids = Regex.Matches(demande ?? "", @"(?m)^\s*ID\s+(\d+)")  // éléments demandés par « ID n »
            .Select(m => new ElementId(long.Parse(m.Groups[1].Value))).ToList();
        // For an element given two colours, the first line counts.
        var couleurs = Regex.Matches(demande ?? "", @"(?m)^\s*ID\s+(\d+)\s+(ROUGE|VERT|BLEU|ORANGE)")
            .DistinctBy(m => long.Parse(m.Groups[1].Value)).ToDictionary(m => long.Parse(m.Groups[1].Value), m => m.Groups[2].Value.ToUpperInvariant());
        if (ouvrir) Noter("OUVRIR pour regarder (pas d'export)");
        var couture = Regex.IsMatch(demande ?? "", @"(?m)^\s*COUTURE\s*$", RegexOptions.IgnoreCase);
        // COUTURE must stand alone on its line, in any case; it switches the cut to sewn faces and
        // adds a suffix to the output names.
        var decoupage = couture ? Decoupage.FacesCousues : Decoupage.Faces;
        if (couture) Noter("découpage : faces cousues");
        // Only the first IFC line is used, and when one is present every model goes to IFC instead
        // of the geometry export.
        var ifc = Regex.Match(demande ?? "", @"(?m)^\s*IFC\s+(VENTILATION|HYDRAULIQUE|TOUT)\s*$", RegexOptions.IgnoreCase);
        var domaineIfc = ifc.Success ? ifc.Groups[1].Value.ToUpperInvariant() : null;
        if (domaineIfc != null) Noter("export IFC de Revit : " + domaineIfc);

        // MONTRER works on the current session only: no model is opened or exported, the handlers
        // are removed, and FINI.txt marks the end.
        if ((demande ?? "").TrimStart().StartsWith("MONTRER", StringComparison.OrdinalIgnoreCase))
        {
            try { Montrer(uiapp, ids, Noter, couleurs); }
            catch (Exception e) { Noter($"   ÉCHEC {e.GetType().Name} : {e.Message}"); }
            finally { uiapp.DialogBoxShowing -= dialogue; app.FailuresProcessing -= erreurs; }
            Noter("FIN montrer");
            File.WriteAllText(Path.Combine(sortie, "FINI.txt"), "montrer");
            return "montrer";
        }

        // Two models of one name from two folders keep a file each: the second adds _2, the third _3.
        var noms = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Une maquette déjà ouverte — en général dans ce Revit-ci — se prend dans le Document vivant : la rouvrir
        // « depuis son dossier » fige le Revit où le calcul est passé.
        try
        {
            foreach (var chemin in maquettes)
            {
                Document doc = null;
                var ouverte = false;
                try
                {
                    Noter("OUVRE " + chemin);
                    // The failure handler appends to these lists for whatever document Revit is
                    // processing, so they are emptied before each model to keep each _modifs.txt
                    // to its own model.
                    supprimes.Clear();
                    deconnectes.Clear();
                    // A model already open in this session is used as it is and is neither closed
                    // nor copied afterwards.
                    doc = DejaOuverte(app, chemin);
                    ouverte = doc != null;
                    var copie = Copie(chemin, app.VersionNumber);
                    // The working copy replaces the original only when the model is not already
                    // open and the copy is at least as recent; an original edited after the copy
                    // was saved is read again from its own folder.
                    var utiliserCopie = !ouverte && File.Exists(copie) && File.GetLastWriteTime(copie) >= File.GetLastWriteTime(chemin);
                    var fichierALire = utiliserCopie ? copie : chemin;
                    if (utiliserCopie) Noter("   copie " + app.VersionNumber + " : " + copie);

                    // OUVRIR opens each model visibly and hands the requested ids and colours to
                    // Montrer; setting ouverte keeps the finally block from closing it, and no
                    // export or copy follows.
                    if (ouvrir)
                    {
                        doc = uiapp.OpenAndActivateDocument(ModelPathUtils.ConvertUserVisiblePathToModelPath(fichierALire),
                            Options(fichierALire, Noter), false).Document;
                        ouverte = true;
                        Montrer(uiapp, ids, Noter, couleurs);
                        faits++;
                        continue;
                    }
                    if (doc == null)
                    {
                        try
                        {
                            doc = app.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(fichierALire), Options(fichierALire, Noter));
                        }
                        catch (Autodesk.Revit.Exceptions.CorruptModelException)
                        {
                            // A model Revit reports as corrupt gets a single retry with Audit on;
                            // a second failure reaches the outer catch and counts as a failure.
                            Noter("   Revit demande un audit : nouvel essai avec l'option Audit");
                            var avecAudit = Options(fichierALire, Noter);
                            avecAudit.Audit = true;
                            doc = app.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(fichierALire), avecAudit);
                        }
                    }
                    // The output name is the model's file name with the characters not allowed in
                    // file names replaced.
                    var nom = Nettoyer(Path.GetFileNameWithoutExtension(chemin));
                    var fois = noms[nom] = noms.GetValueOrDefault(nom) + 1;
                    if (fois > 1) nom += "_" + fois;
                    // The IFC file is named after the domain, for example plan_ventilation.ifc,
                    // and the geometry export is skipped.
                    if (domaineIfc != null)
                    {
                        ExporterIfc(doc, domaineIfc, sortie, nom + "_" + domaineIfc.ToLowerInvariant(), Noter);
                        faits++;
                        if (!ouverte && !utiliserCopie) EnregistrerCopie(app, doc, chemin, copie, Noter, supprimes, deconnectes);
                        continue;
                    }
                    var maquetteSortie = Path.Combine(sortie, "brinovio_" + nom + (couture ? "__faces_cousues" : "") + ".json.gz");
                    // WelmeRexCommand.Exporter writes the .json.gz and returns the counts noted
                    // below.
                    var bilan = WelmeRexCommand.Exporter(app, doc, decoupage, maquetteSortie);
                    Noter($"   OK {bilan.Pieces} pièces, {bilan.Triangles:N0} triangles, {bilan.Secondes:F0} s, "
                       + $"sans géométrie {bilan.SansGeometrie}, erreurs {bilan.Erreurs} -> {Path.GetFileName(maquetteSortie)}");
                    if (couture) Noter($"   couture : {bilan.PointsSoudes} points soudés, {bilan.PointsAPlat} mis à plat, {bilan.AretesCoupees} arêtes recoupées");
                    faits++;
                    // An upgraded copy is saved only when the document came from the original
                    // file; a live document, or one read from the copy, is left alone.
                    if (!ouverte && !utiliserCopie) EnregistrerCopie(app, doc, chemin, copie, Noter, supprimes, deconnectes);
                }
                catch (Exception e) { Noter($"   ÉCHEC {e.GetType().Name} : {e.Message}"); manques++; }
                finally
                {
                    // jamais de SaveAs sur le fichier ouvert : une copie de travail est réécrite si besoin
                    if (doc != null && !ouverte) { try { doc.Close(false); Noter("   fermée sans enregistrer"); } catch (Exception e) { Noter("   fermeture : " + e.Message); } }
                }
            }
        }
        finally { uiapp.DialogBoxShowing -= dialogue; app.FailuresProcessing -= erreurs; }
        // faits counts every model that went through without an exception, OUVRIR ones included;
        // manques counts those that threw.
        var resume = $"{faits} exportée(s), {manques} échec(s). Dossier : {sortie}";
        Noter("FIN " + resume);
        File.WriteAllText(Path.Combine(sortie, "FINI.txt"), resume);
        return resume;
    }

    /// <summary>IFC de Revit d'une vue 3D éphémère où seules les catégories du domaine restent visibles.</summary>
    private static void ExporterIfc(Document doc, string domaine, string dossier, string nom, Action<string> noter)
    {
        var chrono = Stopwatch.StartNew();
        // VENTILATION keeps the common and air categories, HYDRAULIQUE keeps the common and water
        // ones, and TOUT keeps all three sets.
        var garder = new HashSet<long>(CatCommunes.Select(c => (long)c));
        if (domaine != "HYDRAULIQUE") garder.UnionWith(CatAir.Select(c => (long)c));
        if (domaine != "VENTILATION") garder.UnionWith(CatEau.Select(c => (long)c));
        // The transaction exists only so the temporary view can be created; it is rolled back
        // after the export.
        using var t = new Transaction(doc, "WelmeRex IFC");
        t.Start();
        // The first 3D view type found is used; a model without one throws here, and Executer
        // counts it as a failure.
        var type = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .First(x => x.ViewFamily == ViewFamily.ThreeDimensional);
        var vue = View3D.CreateIsometric(doc, type.Id);              // une vue éphémère de la maquette
        // Setting the name, template and detail level is best effort: a name clash or a refusal
        // keeps the default and the export goes on.
        try { vue.Name = "WelmeRex " + domaine; } catch { }
        try { vue.ViewTemplateId = ElementId.InvalidElementId; } catch { }
        try { vue.DetailLevel = ViewDetailLevel.Fine; } catch { }
        var gardees = 0;
        foreach (Category c in doc.Settings.Categories)
        {
            // Only model categories are switched: kept ones are shown and all others hidden, while
            // categories the view cannot hide are left alone and not counted.
            if (c.CategoryType != CategoryType.Model) continue;
            var garde = garder.Contains(c.Id.Value);
            try
            {
                if (!vue.CanCategoryBeHidden(c.Id)) continue;
                vue.SetCategoryHidden(c.Id, !garde);
                if (garde) gardees++;
            }
            catch { }
        }
        // les sous-projets utilisateur restent tous visibles dans la vue
        if (doc.IsWorkshared)
            foreach (var workset in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset))
                try { vue.SetWorksetVisibility(workset.Id, WorksetVisibility.Visible); } catch { }
        // This check is logged before exporting: it counts the elements visible in the view whose
        // category is in the kept set.
        var pieces = new FilteredElementCollector(doc, vue.Id).WhereElementIsNotElementType()
            .Count(e => e.Category != null && garder.Contains(e.Category.Id.Value));
        noter($"   vue « {vue.Name} » : {gardees} catégories, {pieces} pièces visibles");

        var options = new IFCExportOptions
        {
            FileVersion = IFCVersion.IFC2x3CV2,
            ExportBaseQuantities = false,
            WallAndColumnSplitting = false,
            SpaceBoundaryLevel = 0,
            FilterViewId = vue.Id
        };
        // The view filter together with this option limits the IFC to what the temporary view
        // shows.
        options.AddOption("VisibleElementsOfCurrentView", "true");
        options.AddOption("ExportInternalRevitPropertySets", "true");
        options.AddOption("ExportIFCCommonPropertySets", "true");
        options.AddOption("SitePlacement", "Shared");          // coordonnées de projet : rapprochables du .rvt-json
        options.AddOption("ExportLinkedFiles", "false");
        options.AddOption("ExportRoomsInView", "false");
        foreach (var reste in new[] { "Export2DElements", "ExportSchedulesAsPsets", "ExportUserDefinedPsets",
            "ExportBoundingBox", "UseActiveViewGeometry", "StoreIFCGUID" })
            options.AddOption(reste, "false");

        // The result flag and the file size are logged together; a missing file is logged as 0.0
        // Mo.
        var ok = doc.Export(dossier, nom + ".ifc", options);
        t.RollBack();                                        // la vue éphémère et ses réglages ne se sauvent pas
        var fichier = Path.Combine(dossier, nom + ".ifc");
        var taille = File.Exists(fichier) ? new FileInfo(fichier).Length : 0L;
        // Sizes are in units of 1,048,576 bytes, so 5,242,880 bytes shows as 5.0 Mo.
        noter($"   IFC {(ok ? "OK" : "ÉCHEC")} : {nom}.ifc, {taille / 1048576.0:F1} Mo, {chrono.Elapsed.TotalSeconds:F0} s");
    }

    /// <summary>La copie de travail d'une maquette dans la version de ce Revit, sous C:\BRINOVIO\maquettes_&lt;version&gt;.</summary>
    private static string Copie(string chemin, string version)
    {
        // For plan.rvt under version V this gives C:\BRINOVIO\maquettes_V\plan_XXXXXXXX_V.rvt, where XXXXXXXX is drawn
        // from the model's folder, so two plan.rvt from two folders each keep their own copy.
        var dossier = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetDirectoryName(Path.GetFullPath(chemin))!.ToUpperInvariant())), 0, 4);
        return Path.Combine(Racine, "maquettes_" + version, Path.GetFileNameWithoutExtension(chemin) + "_" + dossier + "_" + version + ".rvt");
    }

    /// <summary>Enregistre la copie ouverte de la maquette de l'utilisateur dans la version courante de Revit
    /// et note PRÉCISÉMENT les pièces supprimées ou déconnectées pour que l'utilisateur puisse les repérer.</summary>
    private static void EnregistrerCopie(Autodesk.Revit.ApplicationServices.Application app, Document doc, string chemin,
        string copie, Action<string> noter, List<long> supprimes, List<long> deconnectes)
    {
        // Any failure, whether in reading the file info, saving or writing the list, is only
        // logged; the export already done stands.
        try
        {
            // The version is read from the original file, so a model already in this Revit's
            // format is never copied.
            var version = BasicFileInfo.Extract(chemin).Format;
            if (version == app.VersionNumber) return;                // déjà dans la version de ce Revit : pas de copie
            Directory.CreateDirectory(Path.GetDirectoryName(copie));
            var options = new SaveAsOptions { OverwriteExistingFile = true, Compact = true };
            // A workshared document is saved as a central model.
            if (doc.IsWorkshared)
                options.SetWorksharingOptions(new WorksharingSaveAsOptions { SaveAsCentral = true });
            doc.SaveAs(copie, options);
            noter($"   copie {app.VersionNumber} enregistrée (l'original reste en {version}) : {copie}");
            // The change list sits beside the copy, for example plan_XXXXXXXX_V_modifs.txt.
            var liste = Path.Combine(Path.GetDirectoryName(copie), Path.GetFileNameWithoutExtension(copie) + "_modifs.txt");
            // With no deleted or detached ids, a list left by an earlier upgrade is removed so it
            // cannot describe the new copy.
            if (supprimes.Count + deconnectes.Count > 0)
            {
                File.WriteAllText(liste,
                    $"Mise à niveau {version} -> {app.VersionNumber} de {Path.GetFileName(chemin)}, le {DateTime.Now:dd.MM.yyyy HH:mm}\r\n"
                    + $"Pièces SUPPRIMÉES par Revit (absentes de la copie) : {supprimes.Count}\r\n"
                    + string.Concat(supprimes.Distinct().Select(i => "   " + i + "\r\n"))
                    + $"Pièces DÉCONNECTÉES (gardées, liaison Revit retirée) : {deconnectes.Count}\r\n"
                    + string.Concat(deconnectes.Distinct().Select(i => "   " + i + "\r\n")));
                noter($"   {supprimes.Count} supprimée(s), {deconnectes.Count} déconnectée(s) : {liste}");
            }
            else if (File.Exists(liste))
                File.Delete(liste);
        }
        catch (Exception e) { noter("   copie non enregistrée : " + e.Message); }
    }

    /// <summary>Un document de même chemin déjà ouvert.</summary>
    private static Document DejaOuverte(Autodesk.Revit.ApplicationServices.Application app, string chemin)
    {
        // Family documents are skipped and the path comparison ignores case; an unsaved document
        // has an empty path and cannot match a real one.
        foreach (Document doc in app.Documents)
            if (!doc.IsFamilyDocument && string.Equals(doc.PathName, chemin, StringComparison.OrdinalIgnoreCase))
                return doc;
        return null;
    }

    /// <summary>Le fichier dans SON format, sans audit ; un modèle partagé est détaché en gardant ses sous-projets.</summary>
    private static OpenOptions Options(string chemin, Action<string> noter)
    {
        // Audit stays off here; Executer turns it on only for the retry after a corrupt-model
        // error.
        var o = new OpenOptions { Audit = false, AllowOpeningLocalByWrongUser = true };
        // If the file info cannot be read, the default options are returned and Revit reports any
        // problem when opening.
        try
        {
            var infos = BasicFileInfo.Extract(chemin);
            if (infos.IsWorkshared)
            {
                // Detaching keeps the central model untouched, and opening all worksets makes
                // every element available to the export.
                o.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;
                o.SetOpenWorksetsConfiguration(new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets));
                noter("   modèle partagé : détaché en gardant les sous-projets, tous ouverts");
            }
            noter("   enregistré avec " + infos.Format);
        }
        catch (Exception e) { noter("   infos du fichier illisibles : " + e.Message); }
        return o;
    }

    /// <summary>Répond seul aux fenêtres de Revit pendant l'export et note chaque réponse.</summary>
    private static void Repondre(DialogBoxShowingEventArgs e, Action<string> noter)
    {
        var id = e.DialogId ?? "";
        var texte = e is TaskDialogShowingEventArgs tache ? tache.Message
            : e is MessageBoxShowingEventArgs boite ? boite.Message : "";
        // Line breaks are flattened so each dialog takes one journal line, and long texts are cut
        // at 160 characters followed by an ellipsis.
        texte = (texte ?? "").Replace("\r", " ").Replace("\n", " ");
        if (texte.Length > 160) texte = texte.Substring(0, 160) + "…";
        int reponse;
        string libelle;
        // The tests run in order and the first match wins: an id containing Save gets No even on a
        // message box, and any other message box gets OK before DocWarnDialog is tested.
        if (id.IndexOf("Unresolved_References", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            reponse = (int)TaskDialogResult.CommandLink2;
            libelle = "ignorer et continuer";
        }
        else if (id.IndexOf("Missing_Third_Party_Updater", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            reponse = (int)TaskDialogResult.CommandLink1;
            libelle = "continuer avec le fichier";
        }
        else if (id.IndexOf("Save", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            reponse = (int)TaskDialogResult.No;
            libelle = "ne pas enregistrer";
        }
        else if (e is MessageBoxShowingEventArgs)
        {
            reponse = (int)TaskDialogResult.Ok;
            libelle = "OK";
        }
        else if (id.IndexOf("DocWarnDialog", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            reponse = (int)TaskDialogResult.Ok;
            libelle = "OK";
        }
        else
        {
            // Any other dialog is closed, so the run never waits for a click.
            reponse = (int)TaskDialogResult.Close;
            libelle = "fermer";
        }
        noter($"   fenêtre « {id} » {texte} -> {libelle}");
        // If Revit refuses the chosen answer, the refusal is logged and the dialog is left to
        // Revit.
        try { e.OverrideResult(reponse); }
        catch (Exception ex) { noter("   réponse refusée : " + ex.Message); }
    }

    /// <summary>Efface les avertissements et résout les erreurs par leur résolution par défaut (une déconnexion
    /// quand Revit la propose), en notant les pièces supprimées ou déconnectées.</summary>
    private static void RepondreAuxErreurs(FailuresProcessingEventArgs e, Action<string> noter, List<long> supprimes, List<long> deconnectes)
    {
        var accesseur = e.GetFailuresAccessor();
        var messages = accesseur.GetFailureMessages();
        var total = messages.Count;
        if (total == 0)
        {
            e.SetProcessingResult(FailureProcessingResult.Continue);
            return;
        }
        // Identical messages are grouped and at most 15 groups are logged, so 40 identical
        // warnings give one line such as "40 x Warning : …".
        foreach (var groupe in messages.GroupBy(f => f.GetSeverity() + " : " + f.GetDescriptionText()).Take(15))
            noter($"   {groupe.Count()} x {groupe.Key}");
        // Everything that is not a Warning counts as an error to resolve.
        var graves = messages.Count(f => f.GetSeverity() != FailureSeverity.Warning);
        accesseur.DeleteAllWarnings();
        noter($"   {total - graves} avertissement(s) supprimé(s) sans rien changer");
        if (graves == 0)
        {
            e.SetProcessingResult(FailureProcessingResult.Continue);
            return;
        }
        var resolues = 0;
        // The messages are read again after the warnings were deleted, so the loop works on what
        // remains.
        foreach (var message in accesseur.GetFailureMessages())
        {
            // An error without any resolution is left for Revit to handle.
            if (message.GetSeverity() == FailureSeverity.Warning || !message.HasResolutions()) continue;
            try
            {
                var legende = message.GetDefaultResolutionCaption();
                var elements = message.GetFailingElementIds().Select(i => i.Value).ToList();
                var deconnecte = false;
                // Detaching is chosen over the default whenever it is offered, so the element
                // stays in the model; its ids then go to the disconnected list, not the deleted
                // one.
                if (message.HasResolutionOfType(FailureResolutionType.DetachElements))
                {
                    message.SetCurrentResolutionType(FailureResolutionType.DetachElements);
                    legende = "Disconnect (pièce gardée, liaison Revit retirée)";
                    deconnecte = true;
                    deconnectes.AddRange(elements);
                }
                var resolution = message.GetCurrentResolutionType();
                accesseur.ResolveFailure(message);
                resolues++;
                // A deletion is detected by the resolution type or by a caption that mentions
                // Delete or Supprim, in English or French.
                var supprime = !deconnecte && (resolution == FailureResolutionType.DeleteElements
                    || legende.IndexOf("Delete", StringComparison.OrdinalIgnoreCase) >= 0
                    || legende.IndexOf("Supprim", StringComparison.OrdinalIgnoreCase) >= 0);
                if (supprime) supprimes.AddRange(elements);
                noter($"   erreur résolue par « {legende} » : {message.GetDescriptionText()} (élément(s) {string.Join(", ", elements)})"
                      + (supprime ? " -> ABSENT de l'export" : ""));
            }
            catch (Exception ex) { noter("   erreur non résolue : " + ex.Message); }
        }
        // ProceedWithCommit asks Revit to go on with the commit after the resolutions; with none
        // resolved, Continue lets Revit handle the remaining errors its own way.
        e.SetProcessingResult(resolues > 0 ? FailureProcessingResult.ProceedWithCommit : FailureProcessingResult.Continue);
    }

    /// <summary>
    /// Replaces each character not allowed in a file name with an underscore, so a:b becomes a_b.
    /// </summary>
    private static string Nettoyer(string nom)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) nom = nom.Replace(c, '_');
        return nom;
    }
}

/// <summary>Commande Revit : exporte toutes les maquettes du Bureau et des Téléchargements.</summary>
[Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
public class BrinovioToutCommand : IExternalCommand
{
    /// <summary>
    /// Runs with an empty request, so the Desktop and Downloads are scanned, then shows the
    /// summary; it returns success even when some models failed.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var resume = BrinovioTout.Executer(commandData.Application, "");
        TaskDialog.Show("NorvaRia", resume);
        return Result.Succeeded;
    }
}
