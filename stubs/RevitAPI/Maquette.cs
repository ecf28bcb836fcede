// Stand-in de l'API de Revit : le fichier d'une maquette (.rvt), un petit JSON propre au stand-in.
//   version : la version de Revit qui l'a enregistree ; partage, corrompue ; guid (garde par les copies) ;
//   elements : id, categorie, famille, type, nom, boite [x0,y0,z0,x1,y1,z1] ou troncon (depart, fin, largeur, hauteur),
//              piece (Elbow, Tee, Cross), parametres et parametres_type (nom, groupe, stockage, spec, valeur, affiche, bip),
//              connecteurs (origine, direction, forme, domaine, relie) ;
//   table_ifc : categorie -> [entite, type predefini] ; dialogues (id, message, boite) et erreurs (gravite, description,
//   elements, resolutions, legende) : ce que Revit souleve a l'ouverture. Longueurs en pieds, unites internes.
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Autodesk.Revit.DB;

internal sealed class FichierMaquette
{
    public string Version { get; set; } = "2025";
    public bool Partage { get; set; }
    public bool Corrompue { get; set; }
    public string? Guid { get; set; }
    public List<FichierElement> Elements { get; set; } = new();
    public Dictionary<string, string[]> Table_ifc { get; set; } = new();
    public List<FichierDialogue> Dialogues { get; set; } = new();
    public List<FichierErreur> Erreurs { get; set; } = new();

    private static readonly JsonSerializerOptions Reglages = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    internal static FichierMaquette Lire(string chemin)
    {
        if (!File.Exists(chemin)) throw new FileNotFoundException("Fichier introuvable : " + chemin);
        return JsonSerializer.Deserialize<FichierMaquette>(File.ReadAllText(chemin), Reglages)!;
    }

    internal void Ecrire(string chemin) => File.WriteAllText(chemin, JsonSerializer.Serialize(this, Reglages));
}

internal sealed class FichierElement
{
    public long Id { get; set; }
    public BuiltInCategory Categorie { get; set; }
    public string Famille { get; set; } = "";
    public string Type { get; set; } = "";
    public string? Nom { get; set; }
    public double[]? Boite { get; set; }
    public FichierTroncon? Troncon { get; set; }
    public PartType? Piece { get; set; }
    public List<FichierParametre> Parametres { get; set; } = new();
    public List<FichierParametre> Parametres_type { get; set; } = new();
    public List<FichierConnecteur> Connecteurs { get; set; } = new();
}

internal sealed class FichierTroncon
{
    public double[] Depart { get; set; } = new double[3];
    public double[] Fin { get; set; } = new double[3];
    public double Largeur { get; set; }
    public double Hauteur { get; set; }
}

internal sealed class FichierParametre
{
    public string Nom { get; set; } = "";
    public string Groupe { get; set; } = "";
    public StorageType Stockage { get; set; }
    public string Spec { get; set; } = "";
    public JsonElement Valeur { get; set; }
    public string? Affiche { get; set; }
    public BuiltInParameter? Bip { get; set; }
}

internal sealed class FichierConnecteur
{
    public double[] Origine { get; set; } = new double[3];
    public double[] Direction { get; set; } = new double[3];
    public ConnectorProfileType Forme { get; set; }
    public Domain Domaine { get; set; }
    public bool Relie { get; set; }
}

internal sealed class FichierDialogue
{
    public string Id { get; set; } = "";
    public string Message { get; set; } = "";
    public bool Boite { get; set; }
}

internal sealed class FichierErreur
{
    public FailureSeverity Gravite { get; set; }
    public string Description { get; set; } = "";
    public List<long> Elements { get; set; } = new();
    public List<FailureResolutionType> Resolutions { get; set; } = new();
    public string? Legende { get; set; }
}
