global using Xunit;
using System.IO.Compression;
using System.Text.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Chaque test a son propre $HOME (Bureau, Telechargements, .config) et son propre dossier courant, ou C:\BRINOVIO
/// est un dossier relatif ; il joint les add-ins comme Revit et lit ce que Revit affiche.
/// </summary>
public abstract class Revit : IDisposable
{
    protected readonly string Dossier = Directory.CreateTempSubdirectory("norvaria").FullName;
    private readonly TextWriter _sortie = Console.Out;
    protected readonly StringWriter Ecran = new();

    protected Revit()
    {
        Environment.SetEnvironmentVariable("HOME", Dossier);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        foreach (var d in new[] { "Desktop", "Downloads", ".config" }) Directory.CreateDirectory(Path.Combine(Dossier, d));
        Directory.SetCurrentDirectory(Dossier);
        Console.SetOut(Ecran);
    }

    protected string Bureau => Path.Combine(Dossier, "Desktop");
    protected static string Exemple => Path.Combine(AppContext.BaseDirectory, "exemple.rvt");

    /// <summary>Revit avec la maquette ouverte et active, comme un utilisateur l'a ouverte.</summary>
    protected static UIApplication Ouvrir(string? maquette = null, LanguageType langue = LanguageType.English_USA)
    {
        var ui = new UIApplication(new Autodesk.Revit.ApplicationServices.Application(langue));
        if (maquette != null) ui.OpenAndActivateDocument(ModelPathUtils.ConvertUserVisiblePathToModelPath(maquette), new OpenOptions(), false);
        return ui;
    }

    /// <summary>Un export .json.gz, lu.</summary>
    protected static JsonElement Lire(string fichier)
    {
        using var gz = new GZipStream(File.OpenRead(fichier), CompressionMode.Decompress);
        return JsonDocument.Parse(gz).RootElement.Clone();
    }

    protected static Result Lancer(IExternalCommand commande, UIApplication ui, out string message)
    {
        message = "";
        return commande.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
    }

    public void Dispose()
    {
        Console.SetOut(_sortie);
        Directory.SetCurrentDirectory(Path.GetTempPath());
        try { Directory.Delete(Dossier, true); } catch (IOException) { }
    }
}
