// Stand-in de Revit, l'hote : il fait pour les add-ins ce que fait Revit, et rien de plus.
//   Revit [--langue en|fr|de|es|it] [--commande Classe]... [--evenement Classe]... [--duree secondes] manifeste.addin... maquette.rvt...
// Il charge l'assembly de chaque manifeste et appelle OnStartup de ses applications (une exception est notee comme Revit
// note un add-in qui n'a pas pu demarrer), ouvre les maquettes (la premiere active), donne a chaque instant libre Idling
// et les evenements externes en attente, lance les commandes (comme un clic sur leur bouton) et les gestionnaires
// d'evenements externes nommes (comme quand leur evenement se declenche), dans l'ordre, reste en marche la duree
// demandee, puis appelle OnShutdown.
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

var manifestes = new List<string>();
var maquettes = new List<string>();
var appels = new List<(bool commande, string classe)>();
var langue = LanguageType.English_USA;
double duree = 0;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--langue":
            langue = args[++i] switch { "fr" => LanguageType.French, "de" => LanguageType.German, "es" => LanguageType.Spanish, "it" => LanguageType.Italian, _ => LanguageType.English_USA };
            break;
        case "--commande": appels.Add((true, args[++i])); break;
        case "--evenement": appels.Add((false, args[++i])); break;
        case "--duree": duree = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
        default: (args[i].EndsWith(".addin", StringComparison.OrdinalIgnoreCase) ? manifestes : maquettes).Add(Path.GetFullPath(args[i])); break;
    }
}

var ui = new UIApplication(new Application(langue));
var controle = new UIControlledApplication(ui);
var assemblies = new List<Assembly>();
var applications = new List<(string classe, IExternalApplication app)>();
foreach (var manifeste in manifestes)
{
    foreach (var addin in XDocument.Load(manifeste).Root!.Elements("AddIn"))
    {
        var assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(manifeste)!, (string)addin.Element("Assembly")!));
        if (!assemblies.Contains(assembly)) assemblies.Add(assembly);
        var classe = (string)addin.Element("FullClassName")!;
        if ((string?)addin.Attribute("Type") != "Application") continue;
        try
        {
            var app = (IExternalApplication)Activator.CreateInstance(assembly.GetType(classe, true)!)!;
            Console.WriteLine($"[Revit] {classe}.OnStartup : {app.OnStartup(controle)}");
            applications.Add((classe, app));
        }
        catch (Exception e)
        {
            Console.WriteLine($"[Revit] L'add-in {classe} n'a pas pu démarrer : {(e.InnerException ?? e).GetType().Name} : {(e.InnerException ?? e).Message}");
        }
    }
}

for (int i = 0; i < maquettes.Count; i++)
{
    var chemin = ModelPathUtils.ConvertUserVisiblePathToModelPath(maquettes[i]);
    var doc = i == 0 ? ui.OpenAndActivateDocument(chemin, new OpenOptions(), false).Document : ui.Application.OpenDocumentFile(chemin, new OpenOptions());
    Console.WriteLine($"[Revit] maquette ouverte : {doc.Title}" + (i == 0 ? " (active)" : ""));
}
ui.Repos();

foreach (var (commande, classe) in appels)
{
    try
    {
        var type = assemblies.Select(a => a.GetType(classe)).FirstOrDefault(t => t != null) ?? throw new TypeLoadException("Classe introuvable : " + classe);
        if (commande)
        {
            string message = "";
            var resultat = ((IExternalCommand)Activator.CreateInstance(type)!).Execute(new ExternalCommandData(ui), ref message, new ElementSet());
            Console.WriteLine($"[Revit] {classe} : {resultat}" + (message.Length > 0 ? " (" + message + ")" : ""));
        }
        else
        {
            ((IExternalEventHandler)Activator.CreateInstance(type)!).Execute(ui);
            Console.WriteLine($"[Revit] {classe} : exécuté");
        }
    }
    catch (Exception e) { Console.WriteLine($"[Revit] {classe} a échoué : {e.GetType().Name} : {e.Message}"); }
    ui.Repos();
}

var chrono = Stopwatch.StartNew();
while (chrono.Elapsed.TotalSeconds < duree)
{
    Thread.Sleep(100);
    ui.Repos();
}

foreach (var (classe, app) in applications) Console.WriteLine($"[Revit] {classe}.OnShutdown : {app.OnShutdown(controle)}");
