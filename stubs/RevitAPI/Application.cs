// Stand-in de l'API de Revit : l'application (langue, version, documents ouverts) et ce que Revit souleve
// quand une maquette s'ouvre : ses fenetres (DialogBoxShowing) et ses erreurs (FailuresProcessing).
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType { Unknown = -1, English_USA = 0, German, Spanish, French, Italian }

    public class ControlledApplication
    {
        private readonly Application _app;
        internal ControlledApplication(Application app) { _app = app; }
        public LanguageType Language => _app.Language;
    }

    public class Application
    {
        internal Autodesk.Revit.UI.UIApplication? Ui;
        public LanguageType Language { get; }
        /// <summary>
        /// Always 2025 in this stub, whereas Revit gives the version of the running application.
        /// </summary>
        public string VersionNumber => "2025";
        public string VersionBuild => "25.0.0.0 (stand-in)";
        public double VertexTolerance => 0.0005;
        public DocumentSet Documents { get; } = new();
        public event EventHandler<FailuresProcessingEventArgs>? FailuresProcessing;

        public Application(LanguageType langue) { Language = langue; }

        /// <summary>Ouvre une maquette ; ses fenetres et ses erreurs passent par les evenements pendant l'ouverture.</summary>
        public Document OpenDocumentFile(ModelPath chemin, OpenOptions options)
        {
            var fichier = FichierMaquette.Lire(chemin.Chemin);
            if (fichier.Corrompue && !options.Audit)
                throw new Autodesk.Revit.Exceptions.CorruptModelException("La maquette est corrompue : " + chemin.Chemin);
            var doc = new Document(this, chemin.Chemin, fichier);
            foreach (var d in fichier.Dialogues)
                Ui?.Signaler(d.Boite ? new MessageBoxShowingEventArgs(d.Id, d.Message) : new TaskDialogShowingEventArgs(d.Id, d.Message));
            if (fichier.Erreurs.Count > 0)
                FailuresProcessing?.Invoke(this, new FailuresProcessingEventArgs(new FailuresAccessor(doc, fichier.Erreurs)));
            Documents.Add(doc);
            return doc;
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class FailuresProcessingEventArgs : EventArgs
    {
        private readonly FailuresAccessor _accesseur;
        internal FailuresProcessingEventArgs(FailuresAccessor accesseur) { _accesseur = accesseur; }
        public FailureProcessingResult Resultat { get; private set; }
        public FailuresAccessor GetFailuresAccessor() => _accesseur;
        public void SetProcessingResult(FailureProcessingResult resultat) => Resultat = resultat;
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class CorruptModelException : Exception { public CorruptModelException(string message) : base(message) { } }
    public class ModificationOutsideTransactionException : InvalidOperationException { public ModificationOutsideTransactionException(string message) : base(message) { } }
    public class FileArgumentAlreadyExistsException : ArgumentException { public FileArgumentAlreadyExistsException(string message) : base(message) { } }
}
