/*
 * Sets up a Revit ribbon tab with two buttons in Revit's language, adds a site button, and
 * forwards every command to a separately loaded module assembly. Ribbon command classes call
 * Relayer, which calls Charger to load the module from bytes into a collectible load context.
 * Charger reloads only when the module's path or write time changes. Two background feeds reach
 * Revit's API context through ExternalEvent: a file watcher on the requests folder raises
 * GestionnaireDemandes, and the site polling thread raises GestionnaireSite. _langue is set once
 * at startup and indexes every localized string array afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text.Json;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using RibbonButton = Autodesk.Windows.RibbonButton;
using RibbonControl = Autodesk.Windows.RibbonControl;
using RibbonItem = Autodesk.Windows.RibbonItem;
using RibbonItemSize = Autodesk.Windows.RibbonItemSize;
using RibbonPanel = Autodesk.Revit.UI.RibbonPanel;
using RibbonTab = Autodesk.Windows.RibbonTab;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace DalneVik
{
    /// <summary>
    /// Porte d'entree du connecteur : elle cree l'onglet NorvaRia et ses boutons, puis charge le module
    /// (WelmeRex.dll) au moment ou les commandes du ruban l'appellent.
    /// </summary>
    public class DalneVikApplication : IExternalApplication
    {
        /// <summary>
        /// Command bound to the robot ribbon button. It is always enabled, so its CanExecuteChanged
        /// accessors do nothing, and Execute opens the site page through the shell's default
        /// browser, ignoring any failure to launch.
        /// </summary>
        private sealed class OuvrirLeSite : ICommand
        {
            public event EventHandler? CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object? parameter) => true;
            public void Execute(object? parameter)
            {
                try { Process.Start(new ProcessStartInfo("https://norvaria.com/connecteur-revit") { UseShellExecute = true }); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Root folder; the requests watcher and the failure logs under it exist only if this
        /// folder was already present at startup, since OnStartup checks it before creating
        /// anything beneath it.
        /// </summary>
        internal const string Racine = @"C:\BRINOVIO";
        /// <summary>
        /// Raised by the watcher and by PremierRepos; it stays null when the root folder is absent
        /// or setup fails, hence the null-conditional Raise in PremierRepos.
        /// </summary>
        private static ExternalEvent? _evenement;
        /// <summary>
        /// Handed to the polling thread, which raises it after queuing a deposit token.
        /// </summary>
        private static ExternalEvent? _evenementSite;
        /// <summary>
        /// Kept in a field so OnShutdown can dispose it.
        /// </summary>
        private static FileSystemWatcher? _veilleur;

        // Langue de Revit relevee au demarrage (anglais, francais, allemand, espagnol, italien).
        internal static int _langue;

        /// <summary>Le module : celui du banc (%LOCALAPPDATA%\BRINOVIO\module, que seul l'utilisateur remplit) s'il existe,
        /// sinon celui d'a cote (installation).</summary>
        private static string ModuleBanc => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRINOVIO", "module", "WelmeRex.dll");
        /// <summary>
        /// Falls back to the folder holding this assembly; an empty directory name yields a bare
        /// file name, resolved against the current directory.
        /// </summary>
        private static string ModuleACote => Path.Combine(Path.GetDirectoryName(typeof(DalneVikApplication).Assembly.Location) ?? "", "WelmeRex.dll");
        /// <summary>
        /// Evaluated on every access, so a module dropped into the per-user folder takes over at
        /// the next Charger call without restarting Revit.
        /// </summary>
        internal static string Module => File.Exists(ModuleBanc) ? ModuleBanc : ModuleACote;
        internal static string Demandes => Path.Combine(Racine, "demandes");

        /// <summary>
        /// Every optional part is wrapped in its own try, so a failure there still leaves the two
        /// buttons in place and startup reports success.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            // Creating a tab that already exists throws; ignoring that lets the panel join the
            // existing tab.
            try { application.CreateRibbonTab("NorvaRia"); } catch { }
            // This panel title is the string PoserLeRobot searches for when inserting the robot
            // button, so the two must stay identical.
            RibbonPanel panneau = application.CreateRibbonPanel("NorvaRia", "norvaria.com");

            // Les libelles du ruban dans la langue de Revit : anglais, francais, allemand, espagnol, italien.
            int i = application.ControlledApplication.Language switch
            {
                LanguageType.French => 1,
                LanguageType.German => 2,
                LanguageType.Spanish => 3,
                LanguageType.Italian => 4,
                _ => 0,
            };
            // Every label array follows the switch above: 0 English, 1 French, 2 German, 3
            // Spanish, 4 Italian; any other Revit language maps to 0, English.
            string[] envoyer = { "Send", "Envoyer", "Senden", "Enviar", "Invia" };
            string[] envoyerAide =
            {
                "Exports the open model and sends it to your library on norvaria.com; it then opens in your browser.",
                "Exporte la maquette ouverte et l'envoie dans votre bibliothèque sur norvaria.com ; elle s'ouvre ensuite dans le navigateur.",
                "Exportiert das offene Modell und sendet es in Ihre Bibliothek auf norvaria.com; danach öffnet es sich im Browser.",
                "Exporta el modelo abierto y lo envía a su biblioteca en norvaria.com; luego se abre en el navegador.",
                "Esporta il modello aperto e lo invia alla tua libreria su norvaria.com; poi si apre nel browser.",
            };
            string[] connexion = { "Connection", "Connexion", "Verbindung", "Conexión", "Connessione" };
            string[] connexionAide =
            {
                "Check the connection with norvaria.com; your account key and the request to give your AI.",
                "Vérifier la connexion avec norvaria.com ; la clé de votre compte et la demande à donner à votre IA.",
                "Verbindung mit norvaria.com prüfen; Ihr Kontoschlüssel und die Anfrage für Ihre KI.",
                "Comprobar la conexión con norvaria.com; la clave de su cuenta y la solicitud para su IA.",
                "Verifica la connessione con norvaria.com; la chiave del tuo account e la richiesta per la tua IA.",
            };

            // Deux boutons : envoyer la maquette, et vérifier la connexion.
            Bouton(panneau, "BrinovioEnvoyer", envoyer[i], typeof(CommandeEnvoyer), envoyerAide[i], "envoyer");
            // The last argument picks embedded icons by resource name, so connexion loads
            // connexion16.png and connexion32.png from this assembly.
            Bouton(panneau, "BrinovioCle", connexion[i], typeof(CommandeCle), connexionAide[i], "connexion");
            // Kept for Relayer's error dialog, which indexes its own phrase array with the same
            // language number.
            _langue = i;

            // Le robot bascule vers le site quand on clique dessus ; on pose ce bouton une fois Revit affiche.
            application.Idling += PoserLeRobot;

            // La veille du site : un bouton « Envoyer ici » pose une demande que l'on recupere sans rien cliquer.
            try
            {
                // ExternalEvent has to be created in Revit's API context, so it is built here and
                // passed to the polling thread, which only raises it.
                _evenementSite = ExternalEvent.Create(new GestionnaireSite());
                // The thread starts whether or not an account key exists; it waits by itself until
                // one appears.
                VeilleDuSite.Demarrer(_evenementSite);
            }
            catch (Exception) { }

            // Without the root folder, the file-request channel is not set up at all for this
            // session.
            if (Directory.Exists(Racine))
            {
                try
                {
                    // Does nothing if the requests folder already exists.
                    Directory.CreateDirectory(Demandes);
                    _evenement = ExternalEvent.Create(new GestionnaireDemandes());
                    // Only .txt files trigger it; watching Renamed as well as Created lets a
                    // writer fill a file under another name and rename it once complete.
                    _veilleur = new FileSystemWatcher(Demandes, "*.txt") { EnableRaisingEvents = true };
                    // Raise only queues a call; the handler then lists the whole folder, so a
                    // burst of files is handled in one pass.
                    _veilleur.Created += (s, e) => _evenement.Raise();
                    _veilleur.Renamed += (s, e) => _evenement.Raise();

                    // Il peut y avoir des fichiers restes en attente depuis avant le demarrage.
                    application.Idling += PremierRepos;
                }
                catch (Exception) { }
            }
            // Reported as success even when neither watcher could start.
            return Result.Succeeded;
        }

        /// <summary>
        /// Au demarrage de Revit, au premier instant ou il ne travaille plus : s'il y a deja des demandes
        /// en attente, on les execute. Sans ca un fichier depose avant l'ouverture attendait que l'on
        /// clique quelque part.
        /// </summary>
        private static void PremierRepos(object? sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            // Detaches on its first run, so the waiting files are checked only once per session.
            if (sender is UIApplication uiapp) uiapp.Idling -= PremierRepos;
            try
            {
                // Files already present are picked up here, since the watcher only reports files
                // created or renamed after it started.
                if (Directory.GetFiles(Demandes, "*.txt").Length > 0) _evenement?.Raise();
            }
            catch (Exception) { }
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Disposing the watcher stops new raises; the polling thread is only flagged and ends
            // after its current wait or request.
            try { _veilleur?.Dispose(); } catch { }
            VeilleDuSite.Arreter();
            return Result.Succeeded;
        }

        private static void Bouton(RibbonPanel panneau, string nom, string texte, Type commande, string aide, string icone)
        {
            // The button names this assembly and the relay class's full type name, so Revit
            // instantiates the small relay class, never a module type directly.
            var bouton = new PushButtonData(nom, texte, Assembly.GetExecutingAssembly().Location, commande.FullName)
            {
                ToolTip = aide,
                Image = Icone("DalneVik." + icone + "16.png"),
                LargeImage = Icone("DalneVik." + icone + "32.png"),
            };
            panneau.AddItem(bouton);
        }

        /// <summary>
        /// Rajoute un bouton vers norvaria.com en tete du panneau norvaria.com de l'onglet,
        /// s'il n'y est pas deja. Appele une seule fois, au premier instant ou Revit ne travaille plus.
        /// </summary>
        private static void PoserLeRobot(object? sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            // Detached first, so it runs once even when no matching tab or panel is found.
            if (sender is UIApplication uiapp) uiapp.Idling -= PoserLeRobot;
            try
            {
                RibbonControl ruban = ComponentManager.Ribbon;
                // If the underlying ribbon is not available yet, the robot is simply not added
                // this session.
                if (ruban == null) return;
                foreach (RibbonTab onglet in ruban.Tabs)
                {
                    // Either the Id or the Title may match the tab name.
                    if (onglet.Id != "NorvaRia" && onglet.Title != "NorvaRia") continue;
                    foreach (Autodesk.Windows.RibbonPanel panneau in onglet.Panels)
                    {
                        if (panneau.Source?.Title != "norvaria.com") continue;
                        // Returns early if a button with this Id is already there, so a second
                        // call never duplicates it.
                        foreach (RibbonItem dejaLa in panneau.Source.Items)
                            if (dejaLa.Id == "BrinovioRobot") return;

                        // Large, icon-only and vertical, so it shows as a single large icon whose
                        // only text is the tooltip.
                        var robot = new RibbonButton
                        {
                            Id = "BrinovioRobot",
                            Image = Icone("DalneVik.robot16.png"),
                            LargeImage = Icone("DalneVik.robot32.png"),
                            ShowImage = true,
                            ShowText = false,
                            Size = RibbonItemSize.Large,
                            Orientation = System.Windows.Controls.Orientation.Vertical,
                            ToolTip = "norvaria.com",
                            CommandHandler = new OuvrirLeSite(),
                        };
                        // Index 0 places it before the Send and Connection buttons.
                        panneau.Source.Items.Insert(0, robot);
                        return;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Cache of the last load: the module path, its UTC write time and the assembly; null until
        /// the first load.
        /// </summary>
        private static (string chemin, DateTime date, Assembly module)? _charge;

        /// <summary>Charge le module depuis un fichier, sans le verrouiller, pour que le dossier reste mettable a jour ;
        /// tant que le fichier ne change pas, le module deja charge sert, et celui qu'il remplace est decharge.</summary>
        internal static Assembly Charger()
        {
            string chemin = Module;
            // Throws rather than returning null; Relayer shows the message in a dialog and the
            // event handlers log it.
            if (!File.Exists(chemin)) throw new FileNotFoundException("Module introuvable : " + chemin);
            DateTime date = File.GetLastWriteTimeUtc(chemin);
            // Reuses the assembly only when path and write time both match. Copying a module into
            // the per-user folder changes the path, and overwriting it in place changes the date;
            // either forces a reload.
            if (_charge is { } deja && deja.chemin == chemin && deja.date == date) return deja.module;
            // Reading the bytes first and loading from a memory stream leaves no lock on the file,
            // so it can be replaced while Revit runs.
            byte[] octets = File.ReadAllBytes(chemin);
            // Each load gets its own uniquely named collectible context, so the previous one can
            // be unloaded on its own.
            var charge = new AssemblyLoadContext("WelmeRex-" + DateTime.Now.Ticks, isCollectible: true);
            using var flux = new MemoryStream(octets);
            Assembly module = charge.LoadFromStream(flux);
            // The old context is unloaded only after the new assembly has loaded; the runtime
            // reclaims it once nothing references its types.
            if (_charge is { } ancien) AssemblyLoadContext.GetLoadContext(ancien.module)?.Unload();
            _charge = (chemin, date, module);
            return module;
        }

        /// <summary>Les commandes du ruban appellent ici ; on charge le module au moment du clic et on lui passe l'appel.</summary>
        internal static Result Relayer(string type, ExternalCommandData data, ref string message, ElementSet elements)
        {
            try
            {
                // Finds the type by full name, throwing if it is absent, creates it with its
                // parameterless constructor and runs it with Revit's arguments; the module's
                // Result is returned unchanged.
                return ((IExternalCommand)Activator.CreateInstance(Charger().GetType(type, true)!)!).Execute(data, ref message, elements);
            }
            catch (Exception ex)
            {
                // Reflection wraps constructor errors in TargetInvocationException, so the inner
                // message is shown when there is one.
                var texte = (ex.InnerException ?? ex).Message;
                string[] phrase = { "The add-in could not start:", "Le module n'a pas pu être lancé :", "Das Add-in konnte nicht gestartet werden:", "El complemento no se pudo iniciar:", "Il plug-in non è stato avviato:" };
                TaskDialog.Show("NorvaRia", phrase[_langue] + "\n" + texte);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Returns null when the resource is missing or unreadable, so a missing icon never stops a
        /// button from being created.
        /// </summary>
        private static ImageSource? Icone(string ressource)
        {
            try
            {
                using Stream? flux = Assembly.GetExecutingAssembly().GetManifestResourceStream(ressource);
                if (flux == null) return null;
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = flux;
                // OnLoad decodes the whole image during EndInit, which lets the stream be disposed
                // when this method returns.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                // A frozen bitmap can be used from any thread.
                image.Freeze();
                return image;
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>Appele quand des demandes sont deposees dans le dossier : les execute. S'execute dans le contexte API de Revit.</summary>
    public class GestionnaireDemandes : IExternalEventHandler
    {
        public string GetName() => "NorvaRia - demandes";

        /// <summary>
        /// Runs in Revit's API context after the event is raised; each .txt file is one request,
        /// handled in the order the directory listing returns.
        /// </summary>
        public void Execute(UIApplication app)
        {
            string[] fichiers;
            try { fichiers = Directory.GetFiles(DalneVikApplication.Demandes, "*.txt"); }
            catch (Exception) { return; }

            foreach (string fichier in fichiers)
            {
                string demande = "";
                // The file is deleted as soon as it is read, before it runs, so a failing request
                // is not retried; a file still locked by its writer throws here and is skipped
                // until a later raise.
                try { demande = File.ReadAllText(fichier); File.Delete(fichier); }
                catch (Exception) { continue; }
                try
                {
                    // Charger runs per request, so a replaced module serves the next file; the
                    // entry point is a public static Executer taking the application and the
                    // request text.
                    Type? tout = DalneVikApplication.Charger().GetType("WelmeRex.BrinovioTout", true);
                    tout!.GetMethod("Executer", BindingFlags.Public | BindingFlags.Static)!
                        .Invoke(null, [app, demande]);
                }
                catch (Exception erreur)
                {
                    // Les commandes sont sans fenetre : sans cette trace, tout echec serait muet.
                    try
                    {
                        string dossier = Path.Combine(DalneVikApplication.Racine, "exports");
                        Directory.CreateDirectory(dossier);
                        // The log name is ECHEC_, the local timestamp, an underscore and the
                        // request's file name, so abc.txt gives a name ending in _abc.txt; it
                        // holds the full exception, the inner one when present.
                        File.WriteAllText(Path.Combine(dossier, "ECHEC_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Path.GetFileNameWithoutExtension(fichier) + ".txt"), (erreur.InnerException ?? erreur).ToString());
                    }
                    catch (Exception) { }
                }
            }
        }
    }

    /// <summary>Les commandes ne font que relayer vers le module.</summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class CommandeExporter : IExternalCommand
    {
        /// <summary>
        /// Relay only: each command class names one module type; this class, CommandeTout and
        /// CommandeDecoupages have no button on this panel.
        /// </summary>
        public Result Execute(ExternalCommandData d, ref string m, ElementSet e) => DalneVikApplication.Relayer("WelmeRex.WelmeRexCommand", d, ref m, e);
    }

    /// <summary>
    /// Revit reads the transaction mode from this relay class; Manual here, unlike the others, lets
    /// the relayed command open its own transactions.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CommandeTout : IExternalCommand
    {
        public Result Execute(ExternalCommandData d, ref string m, ElementSet e) => DalneVikApplication.Relayer("WelmeRex.BrinovioToutCommand", d, ref m, e);
    }

    /// <summary>Le bouton du ruban : exporter la maquette ouverte et l'envoyer dans la bibliothèque.</summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class CommandeEnvoyer : IExternalCommand
    {
        /// <summary>
        /// Bound to the Send button; the module command runs read-only.
        /// </summary>
        public Result Execute(ExternalCommandData d, ref string m, ElementSet e) => DalneVikApplication.Relayer("WelmeRex.BrinovioEnvoyerCommand", d, ref m, e);
    }

    /// <summary>Le bouton du ruban : vérifier la connexion avec le site et la clé du compte.</summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class CommandeCle : IExternalCommand
    {
        /// <summary>
        /// Bound to the Connection button.
        /// </summary>
        public Result Execute(ExternalCommandData d, ref string m, ElementSet e) => DalneVikApplication.Relayer("WelmeRex.BrinovioCleCommand", d, ref m, e);
    }

    [Transaction(TransactionMode.ReadOnly)]
    public class CommandeDecoupages : IExternalCommand
    {
        /// <summary>
        /// Relays to the module's WelmeRexDecoupagesCommand, read-only like the Send command.
        /// </summary>
        public Result Execute(ExternalCommandData d, ref string m, ElementSet e) => DalneVikApplication.Relayer("WelmeRex.WelmeRexDecoupagesCommand", d, ref m, e);
    }
}
