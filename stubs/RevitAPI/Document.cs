// Stand-in de l'API de Revit : le document (une maquette lue de son fichier), ses transactions, ses vues,
// l'export IFC (un texte d'une ligne par element visible), l'enregistrement et les erreurs soulevees a l'ouverture.
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB;

public class Document
{
    internal readonly Autodesk.Revit.ApplicationServices.Application App;
    internal readonly FichierMaquette Fichier;
    internal readonly string Guid;
    private readonly Dictionary<long, Element> _elements = new();
    private long _prochain;
    internal Transaction? EnCours;

    public string PathName { get; private set; }
    public string Title => Path.GetFileNameWithoutExtension(PathName);
    /// <summary>
    /// Always false in this stub, whereas Revit reports whether the document is a family.
    /// </summary>
    public bool IsFamilyDocument => false;
    public bool IsWorkshared => Fichier.Partage;
    public Settings Settings { get; } = new();
    public View ActiveView { get; }
    public ProjectLocation ActiveProjectLocation { get; } = new();
    internal IEnumerable<Element> Tous => _elements.Values;

    internal Document(Autodesk.Revit.ApplicationServices.Application app, string chemin, FichierMaquette fichier)
    {
        App = app;
        Fichier = fichier;
        PathName = chemin;
        Guid = fichier.Guid ?? Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(Title)));
        foreach (BuiltInCategory c in Enum.GetValues<BuiltInCategory>())
            if (c != BuiltInCategory.INVALID) Settings.Categories.Add(new Category(c));
        _prochain = fichier.Elements.Select(e => e.Id).DefaultIfEmpty(0).Max() + 1;

        var types = new Dictionary<(string, string), ElementType>();
        foreach (var f in fichier.Elements)
        {
            if (!types.TryGetValue((f.Famille, f.Type), out var type))
                types[(f.Famille, f.Type)] = type = (ElementType)Ajouter(new ElementType { FamilyName = f.Famille, Name = f.Type }, _prochain++);
            if (type.Liste.Count == 0) type.Liste.AddRange(f.Parametres_type.Select(p => new Parameter(p)));
            Ajouter(Creer(f, type.Id), f.Id);
        }
        var vues = (ViewFamilyType)Ajouter(new ViewFamilyType { Name = "Vue 3D" }, _prochain++);
        ActiveView = (View)Ajouter(new View3D { Name = "{3D}", TypeId = vues.Id }, _prochain++);
    }

    private static Element Creer(FichierElement f, ElementId type)
    {
        var connecteurs = new ConnectorManager();
        connecteurs.Connectors.AddRange(f.Connecteurs.Select(c => new Connector(c)));
        Element e = f.Categorie switch
        {
            BuiltInCategory.OST_DuctCurves => new Duct { ConnectorManager = connecteurs },
            BuiltInCategory.OST_PipeCurves => new Pipe { ConnectorManager = connecteurs },
            BuiltInCategory.OST_FlexDuctCurves or BuiltInCategory.OST_FlexPipeCurves => new MEPCurve { ConnectorManager = connecteurs },
            _ => new FamilyInstance
            {
                MEPModel = f.Piece != null ? new MechanicalFitting { PartType = f.Piece.Value, ConnectorManager = connecteurs }
                    : f.Connecteurs.Count > 0 ? new MEPModel { ConnectorManager = connecteurs } : null,
            },
        };
        e.Fichier = f;
        e.TypeId = type;
        e.Name = f.Nom ?? f.Type;
        e.Liste.AddRange(f.Parametres.Select(p => new Parameter(p)));
        if (f.Boite is { } b)
            e.Solide = new Solid(new Transform { Origin = new XYZ(b[0], b[1], b[2]) }, b[3] - b[0], b[4] - b[1], b[5] - b[2]);
        else if (f.Troncon is { } t)
        {
            // La section est centree sur l'axe ; la largeur est horizontale.
            var axe = Line.CreateBound(Connector.Point(t.Depart), Connector.Point(t.Fin));
            var x = axe.Direction;
            var y = (Math.Abs(x.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).CrossProduct(x).Normalize();
            var z = x.CrossProduct(y);
            var repere = new Transform { Origin = Connector.Point(t.Depart) - y * (t.Largeur / 2) - z * (t.Hauteur / 2), BasisX = x, BasisY = y, BasisZ = z };
            e.Solide = new Solid(repere, axe.Length, t.Largeur, t.Hauteur);
            e.Location = new LocationCurve(axe);
        }
        return e;
    }

    private Element Ajouter(Element e, long id)
    {
        e.Doc = this;
        e.Id = new ElementId(id);
        _elements[id] = e;
        return e;
    }

    /// <summary>Un element cree : seulement dans une transaction, qui l'efface si elle est annulee.</summary>
    internal Element Creer(Element e)
    {
        Modifier();
        EnCours!.Crees.Add(Ajouter(e, _prochain++).Id);
        return e;
    }

    internal void Modifier()
    {
        if (EnCours == null) throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Modification hors transaction.");
    }

    internal void Retirer(ElementId id) => _elements.Remove(id.Value);

    public Element? GetElement(ElementId id) => _elements.TryGetValue(id.Value, out var e) ? e : null;

    /// <summary>L'IFC du stand-in : une ligne par element visible dans la vue du filtre, son GUID IFC et sa categorie.</summary>
    public bool Export(string dossier, string nom, IFCExportOptions options)
    {
        var lignes = new FilteredElementCollector(this, options.FilterViewId).WhereElementIsNotElementType()
            .Select(e => (e.get_Parameter(BuiltInParameter.IFC_GUID)?.AsString() ?? ExportUtils.GetExportId(this, e.Id).ToString()) + " " + e.Category!.Name);
        File.WriteAllLines(Path.Combine(dossier, nom), lignes);
        return true;
    }

    /// <summary>Ecrit la maquette telle qu'elle est maintenant, en fichier de la version qui tourne.</summary>
    public void SaveAs(string chemin, SaveAsOptions options)
    {
        if (File.Exists(chemin) && !options.OverwriteExistingFile)
            throw new Autodesk.Revit.Exceptions.FileArgumentAlreadyExistsException("Le fichier existe deja : " + chemin);
        var restes = new HashSet<FichierElement>(Tous.Select(e => e.Fichier).OfType<FichierElement>());
        // Compact and the worksharing options are ignored here, whereas Revit honours them when
        // saving.
        new FichierMaquette
        {
            Version = App.VersionNumber,
            Partage = IsWorkshared,
            Guid = Guid,
            Elements = Fichier.Elements.Where(restes.Contains).ToList(),
            Table_ifc = Fichier.Table_ifc,
        }.Ecrire(chemin);
        PathName = chemin;
    }

    /// <summary>
    /// The argument is ignored: this stub never saves, whereas Revit saves changes on close when it
    /// is true.
    /// </summary>
    public bool Close(bool enregistrer)
    {
        App.Documents.Remove(this);
        return true;
    }
}

public class DocumentSet : List<Document> { }

public class ProjectLocation
{
    /// <summary>
    /// Always the identity in this stub, whereas Revit gives the location's transform.
    /// </summary>
    public Transform GetTotalTransform() => Transform.Identity;
}

public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }

public class Transaction : IDisposable
{
    private readonly Document _doc;
    internal readonly List<ElementId> Crees = new();
    public Transaction(Document doc, string nom) { _doc = doc; }

    public TransactionStatus Start()
    {
        if (_doc.EnCours != null) throw new InvalidOperationException("Une transaction est deja ouverte.");
        _doc.EnCours = this;
        return TransactionStatus.Started;
    }

    public TransactionStatus Commit() { _doc.EnCours = null; return TransactionStatus.Committed; }

    public TransactionStatus RollBack()
    {
        // Only created elements are undone. Hidden categories, overrides and elements removed
        // during the transaction stay as they are, whereas Revit undoes every change.
        Crees.ForEach(_doc.Retirer);
        _doc.EnCours = null;
        return TransactionStatus.RolledBack;
    }

    public void Dispose() { if (_doc.EnCours == this) RollBack(); }
}

public enum ViewFamily { Invalid, ThreeDimensional }

public class ViewFamilyType : ElementType
{
    public ViewFamily ViewFamily => ViewFamily.ThreeDimensional;
}

public class Color
{
    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }
    public Color(byte r, byte g, byte b) { Red = r; Green = g; Blue = b; }
}

public class OverrideGraphicSettings
{
    public Color? ProjectionLineColor { get; private set; }
    public OverrideGraphicSettings SetProjectionLineColor(Color couleur) { ProjectionLineColor = couleur; return this; }
}

public class View : Element
{
    internal readonly HashSet<long> Cachees = new();
    private readonly Dictionary<long, OverrideGraphicSettings> _surcharges = new();
    public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Coarse;

    /// <summary>
    /// Always true here, whereas Revit refuses some categories.
    /// </summary>
    public bool CanCategoryBeHidden(ElementId categorie) => true;

    public void SetCategoryHidden(ElementId categorie, bool cacher)
    {
        Doc.Modifier();
        if (cacher) Cachees.Add(categorie.Value); else Cachees.Remove(categorie.Value);
    }

    /// <summary>
    /// Both arguments are ignored, apart from the transaction check.
    /// </summary>
    public void SetWorksetVisibility(WorksetId sousProjet, WorksetVisibility visibilite) => Doc.Modifier();

    public void SetElementOverrides(ElementId id, OverrideGraphicSettings surcharge)
    {
        Doc.Modifier();
        _surcharges[id.Value] = surcharge;
        var c = surcharge.ProjectionLineColor;
        // Printing to the console is this stub's own addition; Revit prints nothing.
        Console.WriteLine($"[Revit] vue « {Name} » : élément {id} en couleur {c?.Red},{c?.Green},{c?.Blue}");
    }

    public OverrideGraphicSettings GetElementOverrides(ElementId id) => _surcharges.TryGetValue(id.Value, out var s) ? s : new();
}

public class View3D : View
{
    public static View3D CreateIsometric(Document doc, ElementId typeVue) =>
        (View3D)doc.Creer(new View3D { Name = "Vue 3D " + doc.Title, TypeId = typeVue });
}

public enum WorksetKind { UserWorkset, StandardWorkset, ViewWorkset }
public enum WorksetVisibility { Visible, Hidden, UseGlobalSetting }

public class WorksetId
{
    public int IntegerValue { get; }
    public WorksetId(int valeur) { IntegerValue = valeur; }
}

public class Workset
{
    public WorksetId Id { get; } = new(1);
}

/// <summary>Un modele partage n'a qu'un sous-projet utilisateur.</summary>
public class FilteredWorksetCollector : IEnumerable<Workset>
{
    private readonly Document _doc;
    private WorksetKind _genre = WorksetKind.UserWorkset;
    public FilteredWorksetCollector(Document doc) { _doc = doc; }
    public FilteredWorksetCollector OfKind(WorksetKind genre) { _genre = genre; return this; }
    public IEnumerator<Workset> GetEnumerator() =>
        (_doc.IsWorkshared && _genre == WorksetKind.UserWorkset ? new[] { new Workset() } : Array.Empty<Workset>()).AsEnumerable().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public enum IFCVersion { Default, IFC2x2, IFC2x3, IFC2x3CV2, IFC4 }

public class IFCExportOptions
{
    public IFCVersion FileVersion { get; set; }
    public bool ExportBaseQuantities { get; set; }
    public bool WallAndColumnSplitting { get; set; }
    public int SpaceBoundaryLevel { get; set; }
    public ElementId FilterViewId { get; set; } = ElementId.InvalidElementId;
    internal readonly Dictionary<string, string> Reglages = new();
    public void AddOption(string nom, string valeur) => Reglages[nom] = valeur;
}

public enum CustomSubCategoryId { INVALID_SUBCATEGORY = -1 }

public class IFCCategoryMappingInfo
{
    private readonly bool _defaut;
    internal IFCCategoryMappingInfo(string[]? ligne) { _defaut = ligne == null; IFCEntityName = ligne?[0] ?? ""; IFCPredefinedType = ligne?.ElementAtOrDefault(1) ?? ""; }
    public string IFCEntityName { get; }
    public string IFCPredefinedType { get; }
    /// <summary>
    /// Always true in this stub, even for a category that Revit maps as not exported.
    /// </summary>
    public bool IFCExportFlag => true;
    public bool IsDefault() => _defaut;
}

/// <summary>La table IFC de la maquette : une categorie absente de sa table garde l'association par defaut.</summary>
public class IFCCategoryTemplate
{
    /// <summary>
    /// Always null here, so callers always fall back to the in-session template.
    /// </summary>
    public static IFCCategoryTemplate? GetActiveTemplate(Document doc) => null;
    public static IFCCategoryTemplate GetOrCreateInSessionTemplate(Document doc) => new();
    public IFCCategoryMappingInfo GetMappingInfoById(Document doc, ElementId categorie, CustomSubCategoryId sousCategorie) =>
        new(doc.Fichier.Table_ifc.GetValueOrDefault(((BuiltInCategory)categorie.Value).ToString()));
}

public class ModelPath
{
    internal readonly string Chemin;
    internal ModelPath(string chemin) { Chemin = chemin; }
}

public static class ModelPathUtils
{
    public static ModelPath ConvertUserVisiblePathToModelPath(string chemin) => new(chemin);
}

public class BasicFileInfo
{
    public string Format { get; private init; } = "";
    public bool IsWorkshared { get; private init; }
    public static BasicFileInfo Extract(string chemin)
    {
        var f = FichierMaquette.Lire(chemin);
        return new BasicFileInfo { Format = f.Version, IsWorkshared = f.Partage };
    }
}

public enum DetachFromCentralOption { DoNotDetach, DetachAndPreserveWorksets, DetachAndDiscardWorksets }
public enum WorksetConfigurationOption { OpenAllWorksets, CloseAllWorksets, OpenLastViewed }

public class WorksetConfiguration
{
    public WorksetConfigurationOption Option { get; }
    public WorksetConfiguration(WorksetConfigurationOption option) { Option = option; }
}

public class OpenOptions
{
    public bool Audit { get; set; }
    public bool AllowOpeningLocalByWrongUser { get; set; }
    public DetachFromCentralOption DetachFromCentralOption { get; set; }
    public WorksetConfiguration? Sousprojets { get; private set; }
    /// <summary>
    /// This stub only stores the configuration: OpenDocumentFile reads nothing but Audit, whereas
    /// Revit opens the worksets as configured.
    /// </summary>
    public void SetOpenWorksetsConfiguration(WorksetConfiguration configuration) => Sousprojets = configuration;
}

public class WorksharingSaveAsOptions
{
    public bool SaveAsCentral { get; set; }
}

public class SaveAsOptions
{
    public bool OverwriteExistingFile { get; set; }
    public bool Compact { get; set; }
    public WorksharingSaveAsOptions? Partage { get; private set; }
    public void SetWorksharingOptions(WorksharingSaveAsOptions options) => Partage = options;
}

public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
public enum FailureResolutionType { Invalid, Default, DeleteElements, DetachElements, UnlockConstraints, FixElements }
public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

public class FailureMessageAccessor
{
    internal readonly FichierErreur Erreur;
    private FailureResolutionType _courante;
    internal FailureMessageAccessor(FichierErreur erreur) { Erreur = erreur; _courante = erreur.Resolutions.FirstOrDefault(); }
    public FailureSeverity GetSeverity() => Erreur.Gravite;
    public string GetDescriptionText() => Erreur.Description;
    public bool HasResolutions() => Erreur.Resolutions.Count > 0;
    public bool HasResolutionOfType(FailureResolutionType type) => Erreur.Resolutions.Contains(type);
    public string GetDefaultResolutionCaption() => Erreur.Legende ?? Erreur.Resolutions.FirstOrDefault().ToString();
    public ICollection<ElementId> GetFailingElementIds() => Erreur.Elements.Select(i => new ElementId(i)).ToList();
    public FailureResolutionType GetCurrentResolutionType() => _courante;
    public void SetCurrentResolutionType(FailureResolutionType type)
    {
        if (!HasResolutionOfType(type)) throw new ArgumentException("Resolution indisponible : " + type);
        _courante = type;
    }
}

public class FailuresAccessor
{
    private readonly Document _doc;
    private readonly List<FailureMessageAccessor> _messages;
    internal FailuresAccessor(Document doc, IEnumerable<FichierErreur> erreurs) { _doc = doc; _messages = erreurs.Select(e => new FailureMessageAccessor(e)).ToList(); }
    public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();
    public void DeleteAllWarnings() => _messages.RemoveAll(m => m.GetSeverity() == FailureSeverity.Warning);

    /// <summary>Applique la resolution choisie : supprimer retire les elements du document, detacher les garde.</summary>
    public void ResolveFailure(FailureMessageAccessor message)
    {
        if (message.GetCurrentResolutionType() == FailureResolutionType.DeleteElements)
            foreach (var id in message.GetFailingElementIds()) _doc.Retirer(id);
        _messages.Remove(message);
    }
}
