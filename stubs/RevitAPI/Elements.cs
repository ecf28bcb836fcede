// Stand-in de l'API de Revit : les elements d'une maquette, leurs categories, leurs parametres et leurs unites.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Autodesk.Revit.DB;

public enum BuiltInCategory
{
    INVALID = -1,
    OST_Walls = -2000011,
    OST_GenericModel = -2000151,
    OST_MechanicalEquipment = -2001140,
    OST_SpecialityEquipment = -2001350,
    OST_PlumbingFixtures = -2001160,
    OST_Sprinklers = -2008099,
    OST_DuctCurves = -2008000,
    OST_FlexDuctCurves = -2008020,
    OST_DuctFitting = -2008010,
    OST_DuctAccessory = -2008016,
    OST_DuctTerminal = -2008013,
    OST_PipeCurves = -2008044,
    OST_FlexPipeCurves = -2008050,
    OST_PipeFitting = -2008049,
    OST_PipeAccessory = -2008055,
}

public enum BuiltInParameter
{
    INVALID = -1,
    IFC_GUID = -1002500,
    IFC_EXPORT_ELEMENT_AS = -1002501,
    IFC_EXPORT_PREDEFINEDTYPE = -1002502,
    IFC_EXPORT_ELEMENT_TYPE_AS = -1002503,
    IFC_EXPORT_PREDEFINEDTYPE_TYPE = -1002504,
    RBS_SYSTEM_NAME_PARAM = -1140325,
    RBS_CALCULATED_SIZE = -1140334,
}

public enum StorageType { None, Integer, Double, String, ElementId }
public enum CategoryType { Invalid, Model, Annotation }
public enum PartType { Undefined, Elbow, Tee, Cross, Transition, Cap }
public enum ConnectorType { End = 1, Curve = 2, Physical = 19 }
public enum Domain { DomainUndefined, DomainHvac, DomainElectrical, DomainPiping, DomainCableTrayConduit }
public enum ConnectorProfileType { Invalid, Round, Rectangular, Oval }

public class ElementId : IEquatable<ElementId>
{
    public long Value { get; }
    public ElementId(long valeur) { Value = valeur; }
    public static ElementId InvalidElementId => new(-1);
    public bool Equals(ElementId? autre) => autre is not null && autre.Value == Value;
    public override bool Equals(object? o) => Equals(o as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public static bool operator ==(ElementId? a, ElementId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId? a, ElementId? b) => !(a == b);
    public override string ToString() => Value.ToString();
}

public class ElementSet { }

public class Category
{
    public ElementId Id { get; }
    public string Name { get; }
    /// <summary>
    /// Always null and always Model in this stub, whereas Revit gives subcategories a parent and
    /// has annotation categories.
    /// </summary>
    public Category? Parent => null;
    public CategoryType CategoryType => CategoryType.Model;
    internal Category(BuiltInCategory c) { Id = new ElementId((long)c); Name = c.ToString(); }
}

public class Categories : List<Category> { }

public class Settings
{
    public Categories Categories { get; } = new();
}

/// <summary>Une grandeur ou une unite, par son nom.</summary>
public class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public string TypeId { get; }
    public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
    public bool Equals(ForgeTypeId? autre) => autre is not null && autre.TypeId == TypeId;
    public override bool Equals(object? o) => Equals(o as ForgeTypeId);
    public override int GetHashCode() => TypeId.GetHashCode();
    public static bool operator ==(ForgeTypeId? a, ForgeTypeId? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId? a, ForgeTypeId? b) => !(a == b);
}

/// <summary>Les grandeurs : celle d'un parametre de maquette est le nom de sa spec (Length, AirFlow, YesNo...).</summary>
public static class SpecTypeId
{
    public static ForgeTypeId AirFlow => new("AirFlow");
    public static ForgeTypeId Flow => new("Flow");
    public static ForgeTypeId Length => new("Length");
    public static ForgeTypeId DuctSize => new("DuctSize");
    public static ForgeTypeId PipeSize => new("PipeSize");
    public static ForgeTypeId DuctInsulationThickness => new("DuctInsulationThickness");
    public static ForgeTypeId DuctLiningThickness => new("DuctLiningThickness");
    public static ForgeTypeId PipeInsulationThickness => new("PipeInsulationThickness");
    public static ForgeTypeId Area => new("Area");
    public static ForgeTypeId CrossSection => new("CrossSection");
    public static ForgeTypeId Volume => new("Volume");
    public static ForgeTypeId HvacVelocity => new("HvacVelocity");
    public static ForgeTypeId PipingVelocity => new("PipingVelocity");
    public static ForgeTypeId HvacPressure => new("HvacPressure");
    public static ForgeTypeId PipingPressure => new("PipingPressure");
    public static ForgeTypeId Angle => new("Angle");
    public static ForgeTypeId HvacPower => new("HvacPower");
    public static ForgeTypeId HvacTemperature => new("HvacTemperature");
    public static ForgeTypeId PipingTemperature => new("PipingTemperature");
    public static class Boolean { public static ForgeTypeId YesNo => new("YesNo"); }
}

public static class UnitTypeId
{
    public static ForgeTypeId Meters => new("Meters");
    public static ForgeTypeId SquareMeters => new("SquareMeters");
    public static ForgeTypeId CubicMeters => new("CubicMeters");
    public static ForgeTypeId CubicMetersPerSecond => new("CubicMetersPerSecond");
    public static ForgeTypeId MetersPerSecond => new("MetersPerSecond");
    public static ForgeTypeId Pascals => new("Pascals");
    public static ForgeTypeId Radians => new("Radians");
    public static ForgeTypeId Watts => new("Watts");
    public static ForgeTypeId Kelvin => new("Kelvin");
}

public static class UnitUtils
{
    private const double Pied = 0.3048;

    /// <summary>Des unites internes (pied, pied carre et cube, pied cube par seconde, pied par seconde,
    /// kg/(pied.s2), kg.pied2/s3, kelvin, radian) vers l'unite demandee.</summary>
    public static double ConvertFromInternalUnits(double valeur, ForgeTypeId unite) => unite.TypeId switch
    {
        "Meters" or "MetersPerSecond" => valeur * Pied,
        "SquareMeters" or "Watts" => valeur * Pied * Pied,
        "CubicMeters" or "CubicMetersPerSecond" => valeur * Pied * Pied * Pied,
        "Pascals" => valeur / Pied,
        "Radians" or "Kelvin" => valeur,
        _ => throw new ArgumentException("Unite inconnue : " + unite.TypeId),
    };
}

public static class LabelUtils
{
    /// <summary>
    /// Gives the identifier string itself, not a localized label as Revit does.
    /// </summary>
    public static string GetLabelForGroup(ForgeTypeId groupe) => groupe.TypeId;
}

public class Definition
{
    private readonly FichierParametre _p;
    internal Definition(FichierParametre p) { _p = p; }
    public string Name => _p.Nom;
    public ForgeTypeId GetGroupTypeId() => new(_p.Groupe);
    public ForgeTypeId GetDataType() => new(_p.Spec);
}

public class Parameter
{
    private readonly FichierParametre _p;
    internal Parameter(FichierParametre p) { _p = p; Definition = new Definition(p); }
    internal BuiltInParameter? Bip => _p.Bip;
    public Definition Definition { get; }
    public StorageType StorageType => _p.Stockage;
    public bool HasValue => _p.Valeur.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);
    public string? AsString() => _p.Stockage == StorageType.String && HasValue ? _p.Valeur.GetString() : null;
    public int AsInteger() => _p.Valeur.ValueKind switch { JsonValueKind.True => 1, JsonValueKind.Number => _p.Valeur.GetInt32(), _ => 0 };
    public double AsDouble() => _p.Valeur.ValueKind == JsonValueKind.Number ? _p.Valeur.GetDouble() : 0;
    public string? AsValueString() => _p.Affiche ?? (HasValue ? _p.Valeur.ToString() : null);
}

public class ParameterSet : List<Parameter> { }

public abstract class Location { }

public class LocationCurve : Location
{
    public Curve Curve { get; }
    internal LocationCurve(Curve courbe) { Curve = courbe; }
}

public class Connector
{
    private readonly FichierConnecteur _c;
    internal Connector(FichierConnecteur c) { _c = c; }
    internal static XYZ Point(double[] v) => new(v[0], v[1], v[2]);
    public XYZ Origin => Point(_c.Origine);
    public Transform CoordinateSystem
    {
        get
        {
            var z = Point(_c.Direction).Normalize();
            var plan = Plane.CreateByNormalAndOrigin(z, Origin);
            return new Transform { Origin = Origin, BasisX = plan.XVec, BasisY = plan.YVec, BasisZ = z };
        }
    }
    /// <summary>
    /// Always End here, whatever the connector really is.
    /// </summary>
    public ConnectorType ConnectorType => ConnectorType.End;
    public Domain Domain => _c.Domaine;
    public ConnectorProfileType Shape => _c.Forme;
    public bool IsConnected => _c.Relie;
}

public class ConnectorSet : List<Connector> { }

public class ConnectorManager
{
    public ConnectorSet Connectors { get; } = new();
}

public class Element
{
    internal FichierElement? Fichier;
    internal Document Doc = null!;
    internal ElementId TypeId = ElementId.InvalidElementId;
    internal readonly ParameterSet Liste = new();
    internal Solid? Solide;

    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public virtual string Name { get; set; } = "";
    public string UniqueId => Doc.Guid + "-" + Id.Value.ToString("x8");
    /// <summary>
    /// Elements not read from the file, such as types and views, have no category here; in Revit
    /// they do.
    /// </summary>
    public Category? Category => Fichier == null ? null : Doc.Settings.Categories.FirstOrDefault(c => c.Id.Value == (long)Fichier.Categorie);
    public Location? Location { get; internal set; }
    public ParameterSet Parameters => Liste;
    public Parameter? get_Parameter(BuiltInParameter bip) => Liste.FirstOrDefault(p => p.Bip == bip);
    public ElementId GetTypeId() => TypeId;

    /// <summary>
    /// The options are ignored: the same box is returned at every detail level.
    /// </summary>
    public GeometryElement? get_Geometry(Options options) => Solide == null ? null : new GeometryElement { Solide };
}

public class ElementType : Element
{
    public string FamilyName { get; internal set; } = "";
}

public class MEPModel
{
    public ConnectorManager? ConnectorManager { get; internal set; }
}

public class FamilyInstance : Element
{
    public MEPModel? MEPModel { get; internal set; }
}

public class MEPCurve : Element
{
    public ConnectorManager? ConnectorManager { get; internal set; }
}

public abstract class ElementFilter
{
    internal abstract bool Passe(Element e);
}

public class ElementMulticategoryFilter : ElementFilter
{
    private readonly HashSet<long> _categories;
    public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { _categories = categories.Select(c => (long)c).ToHashSet(); }
    internal override bool Passe(Element e) => e.Category != null && _categories.Contains(e.Category.Id.Value);
}

public class FilteredElementCollector : IEnumerable<Element>
{
    private IEnumerable<Element> _elements;

    public FilteredElementCollector(Document doc) { _elements = doc.Tous.ToList(); }

    /// <summary>Ce que montre la vue : les elements dont elle ne cache pas la categorie.</summary>
    public FilteredElementCollector(Document doc, ElementId vue)
    {
        var v = (View)doc.GetElement(vue)!;
        _elements = doc.Tous.Where(e => e.Category != null && !v.Cachees.Contains(e.Category.Id.Value)).ToList();
    }

    public FilteredElementCollector WhereElementIsNotElementType() { _elements = _elements.Where(e => e is not ElementType); return this; }
    public FilteredElementCollector WherePasses(ElementFilter filtre) { _elements = _elements.Where(filtre.Passe); return this; }
    public FilteredElementCollector OfClass(Type type) { _elements = _elements.Where(type.IsInstanceOfType); return this; }
    public IEnumerator<Element> GetEnumerator() => _elements.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public static class ExportUtils
{
    /// <summary>Un Guid stable par element : tire de son UniqueId.</summary>
    public static Guid GetExportId(Document doc, ElementId id) =>
        new(MD5.HashData(Encoding.UTF8.GetBytes(doc.GetElement(id)!.UniqueId)));
}
