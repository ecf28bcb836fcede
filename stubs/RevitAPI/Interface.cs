// Stand-in de l'API de Revit (RevitAPIUI.dll, AdWindows.dll) : l'application vue de l'interface, le ruban,
// les commandes et les evenements externes. L'hote (stubs/Revit) cree UIApplication et appelle Repos a chaque instant libre.
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Automatic, Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionMode Mode { get; }
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Cancelled = -1, Succeeded = 0, Failed = 1 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>Raise met l'evenement en file ; son gestionnaire s'execute au prochain instant libre de l'hote.</summary>
    public class ExternalEvent
    {
        internal static readonly ConcurrentQueue<ExternalEvent> EnAttente = new();
        internal readonly IExternalEventHandler Gestionnaire;
        private ExternalEvent(IExternalEventHandler gestionnaire) { Gestionnaire = gestionnaire; }
        public static ExternalEvent Create(IExternalEventHandler gestionnaire) => new(gestionnaire);
        /// <summary>
        /// Unlike Revit, whose Raise returns an ExternalEventRequest, this stub returns nothing; an
        /// event already waiting is not queued again, so several raises before the next Repos run
        /// its handler once.
        /// </summary>
        public void Raise() { if (!EnAttente.Contains(this)) EnAttente.Enqueue(this); }
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; }
        public ExternalCommandData(UIApplication application) { Application = application; }
    }

    public static class TaskDialog
    {
        /// <summary>
        /// Unlike Revit, which shows a modal dialog, this stub only prints the title and text to
        /// the console and always answers Close.
        /// </summary>
        public static TaskDialogResult Show(string titre, string texte)
        {
            Console.WriteLine($"[{titre}] {texte}");
            return TaskDialogResult.Close;
        }
    }

    public class Selection
    {
        private ICollection<ElementId> _ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => _ids;
        public void SetElementIds(ICollection<ElementId> ids)
        {
            _ids = ids.ToList();
            Console.WriteLine("[Revit] sélection : " + string.Join(", ", _ids));
        }
    }

    public class UIDocument
    {
        public Document Document { get; }
        public Selection Selection { get; } = new();
        public ICollection<ElementId> Montres { get; private set; } = new List<ElementId>();
        internal UIDocument(Document doc) { Document = doc; }
        public void ShowElements(ICollection<ElementId> ids)
        {
            Montres = ids.ToList();
            Console.WriteLine("[Revit] montre : " + string.Join(", ", Montres));
        }
    }

    public class UIApplication
    {
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument? ActiveUIDocument { get; private set; }
        /// <summary>
        /// Always IntPtr.Zero in this stub, whereas Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public event EventHandler<IdlingEventArgs>? Idling;
        public event EventHandler<DialogBoxShowingEventArgs>? DialogBoxShowing;

        public UIApplication(Autodesk.Revit.ApplicationServices.Application application)
        {
            Application = application;
            application.Ui = this;
        }

        /// <summary>
        /// The third argument is ignored in this stub; the document comes from OpenDocumentFile and
        /// simply becomes the active one.
        /// </summary>
        public UIDocument OpenAndActivateDocument(ModelPath chemin, OpenOptions options, bool detacherEtDemander)
        {
            ActiveUIDocument = new UIDocument(Application.OpenDocumentFile(chemin, options));
            return ActiveUIDocument;
        }

        internal void Signaler(DialogBoxShowingEventArgs e) => DialogBoxShowing?.Invoke(this, e);

        /// <summary>Un instant libre de l'hote : Idling, puis les evenements externes en attente.</summary>
        public void Repos()
        {
            Idling?.Invoke(this, new IdlingEventArgs());
            while (ExternalEvent.EnAttente.TryDequeue(out var evenement)) evenement.Gestionnaire.Execute(this);
        }
    }

    public class UIControlledApplication
    {
        private readonly UIApplication _ui;
        public UIControlledApplication(UIApplication ui) { _ui = ui; ControlledApplication = new ControlledApplication(ui.Application); }
        public ControlledApplication ControlledApplication { get; }
        public event EventHandler<IdlingEventArgs>? Idling { add => _ui.Idling += value; remove => _ui.Idling -= value; }

        public void CreateRibbonTab(string nom)
        {
            if (Autodesk.Windows.ComponentManager.Ribbon.Tabs.Any(o => o.Id == nom)) throw new ArgumentException("L'onglet existe deja : " + nom);
            Autodesk.Windows.ComponentManager.Ribbon.Tabs.Add(new Autodesk.Windows.RibbonTab { Id = nom, Title = nom });
        }

        public RibbonPanel CreateRibbonPanel(string onglet, string nom)
        {
            var source = new Autodesk.Windows.RibbonPanelSource { Title = nom };
            Autodesk.Windows.ComponentManager.Ribbon.Tabs.First(o => o.Id == onglet).Panels.Add(new Autodesk.Windows.RibbonPanel { Source = source });
            return new RibbonPanel(source);
        }
    }

    public class RibbonPanel
    {
        private readonly Autodesk.Windows.RibbonPanelSource _source;
        internal RibbonPanel(Autodesk.Windows.RibbonPanelSource source) { _source = source; }
        /// <summary>
        /// Unlike Revit, whose AddItem returns the created RibbonItem and runs the named class when
        /// the button is pressed, this stub returns nothing and copies only Name and Text onto the
        /// button; the tooltip, images, assembly and class are dropped.
        /// </summary>
        public void AddItem(RibbonItemData donnees) => _source.Items.Add(new Autodesk.Windows.RibbonButton { Id = donnees.Name, Text = donnees.Text });
    }

    public abstract class RibbonItemData
    {
        public string Name { get; }
        public string Text { get; }
        public string? ToolTip { get; set; }
        protected RibbonItemData(string nom, string texte) { Name = nom; Text = texte; }
    }

    public class PushButtonData : RibbonItemData
    {
        public string AssemblyName { get; }
        public string ClassName { get; }
        public ImageSource? Image { get; set; }
        public ImageSource? LargeImage { get; set; }
        public PushButtonData(string nom, string texte, string assembly, string classe) : base(nom, texte) { AssemblyName = assembly; ClassName = classe; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }

    public class DialogBoxShowingEventArgs : EventArgs
    {
        public string DialogId { get; }
        public int Resultat { get; private set; }
        internal DialogBoxShowingEventArgs(string id) { DialogId = id; }
        public bool OverrideResult(int resultat) { Resultat = resultat; return true; }
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public string Message { get; }
        internal TaskDialogShowingEventArgs(string id, string message) : base(id) { Message = message; }
    }

    public class MessageBoxShowingEventArgs : DialogBoxShowingEventArgs
    {
        public string Message { get; }
        internal MessageBoxShowingEventArgs(string id, string message) : base(id) { Message = message; }
    }
}

namespace Autodesk.Windows
{
    public enum RibbonItemSize { Standard, Large }

    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; } = new();
    }

    public class RibbonControl
    {
        public Collection<RibbonTab> Tabs { get; } = new();
    }

    public class RibbonTab
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public Collection<RibbonPanel> Panels { get; } = new();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource? Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; } = "";
        public RibbonItemCollection Items { get; } = new();
    }

    public class RibbonItemCollection : Collection<RibbonItem> { }

    public class RibbonItem
    {
        public string Id { get; set; } = "";
        public string? Text { get; set; }
        public object? ToolTip { get; set; }
        public ImageSource? Image { get; set; }
        public ImageSource? LargeImage { get; set; }
        public bool ShowImage { get; set; }
        public bool ShowText { get; set; }
        public RibbonItemSize Size { get; set; }
    }

    public class RibbonButton : RibbonItem
    {
        public System.Windows.Controls.Orientation Orientation { get; set; }
        public ICommand? CommandHandler { get; set; }
    }
}
