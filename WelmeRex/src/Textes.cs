/*
 * Serves every user-facing string of the add-in from one static table, with one row per message
 * key and one cell per language. Choisir maps Revit's LanguageType to a two-letter code stored in
 * the shared static Langue. T reads that field on every call to pick a cell, then fills the
 * numbered placeholders from its arguments. Any T call made before Choisir runs sees the initial
 * "en" and answers in English. A string already built by T keeps its language if Langue changes
 * later, so only strings built afterwards follow the new setting.
 */
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;

namespace WelmeRex
{
    /// <summary>
    /// L'interface de l'add-in dans la langue de Revit.
    ///
    /// Français, anglais, allemand, espagnol et italien. Une clé inconnue retombe sur la clé
    /// elle-même, une traduction absente sur l'anglais : on ne blanchit jamais une étiquette.
    ///
    /// Une colonne par langue, dans l'ordre Anglais, Français, Allemand, Espagnol, Italien.
    /// Des accolades {0}, {1} pour les nombres.
    /// </summary>
    public static class Textes
    {
        /// <summary>Le code de langue par défaut : l'anglais.</summary>
        public static string Langue = "en";

        /// <summary>
        /// Rows are keyed with the dictionary's default string comparer, so lookups are ordinal and
        /// case-sensitive. "Fermer" or "FERMER" does not find the "fermer" row, and T hands back
        /// the text as passed. T indexes cells 0 to 4 directly, so every row must keep exactly five
        /// cells in the column order given in the class summary. A shorter row makes T throw
        /// IndexOutOfRangeException for the missing languages instead of falling back. The index
        /// initializer assigns through the indexer, so a repeated key silently replaces the earlier
        /// row instead of throwing when the type is initialised.
        /// </summary>
        private static readonly Dictionary<string, string[]> Tous = new Dictionary<string, string[]>
        {
            // --- Messages ---
            ["sans_cle"] = new[]
            {
                "No key. Click « Connection » and paste the key created on {0}/compte.",
                "Aucune clé. Cliquez sur « Connexion » et collez la clé créée sur {0}/compte.",
                "Kein Schlüssel. Klicken Sie auf « Verbindung » und fügen Sie den auf {0}/compte erstellten Schlüssel ein.",
                "No hay clave. Haga clic en « Conexión » y pegue la clave creada en {0}/compte.",
                "Nessuna chiave. Fai clic su « Connessione » e incolla la chiave creata su {0}/compte.",
            },
            ["sans_maquette"] = new[]
            {
                "No model is open.",
                "Aucune maquette ouverte.",
                "Kein Modell geöffnet.",
                "No hay ningún modelo abierto.",
                "Nessun modello aperto.",
            },
            ["export_echec"] = new[]
            {
                "The export failed: {0}",
                "L'export a échoué : {0}",
                "Der Export ist fehlgeschlagen: {0}",
                "La exportación ha fallado: {0}",
                "L'esportazione non è riuscita: {0}",
            },
            ["exporte"] = new[]
            {
                "{0} elements exported in {1} s. Sending to {2}…",
                "{0} pièces exportées en {1} s. Envoi en cours vers {2}…",
                "{0} Elemente in {1} s exportiert. Wird an {2} gesendet…",
                "{0} elementos exportados en {1} s. Enviando a {2}…",
                "{0} elementi esportati in {1} s. Invio a {2} in corso…",
            },
            ["ouvrira"] = new[]
            {
                "The model will open in your browser.",
                "La maquette s'ouvrira dans votre navigateur.",
                "Das Modell öffnet sich in Ihrem Browser.",
                "El modelo se abrirá en su navegador.",
                "Il modello si aprirà nel tuo browser.",
            },
            ["ia_recevra"] = new[]
            {
                "Your AI will receive the model.",
                "Votre IA recevra la maquette.",
                "Ihre KI erhält das Modell.",
                "Su IA recibirá el modelo.",
                "La tua IA riceverà il modello.",
            },
            ["envoi_echec"] = new[]
            {
                "Sending « {0} » failed:\n{1}",
                "L'envoi de « {0} » a échoué :\n{1}",
                "Das Senden von « {0} » ist fehlgeschlagen:\n{1}",
                "El envío de « {0} » ha fallado:\n{1}",
                "L'invio di « {0} » non è riuscito:\n{1}",
            },
            ["envoi_titre"] = new[]
            {
                "Sending to norvaria.com",
                "Envoi vers norvaria.com",
                "Senden an norvaria.com",
                "Envío a norvaria.com",
                "Invio a norvaria.com",
            },
            ["envoi_pied"] = new[]
            {
                "The connector is installed once, in two minutes; a free Claude account is enough.",
                "Le connecteur s'installe une fois, en deux minutes ; un compte Claude gratuit suffit.",
                "Der Connector wird einmal installiert, in zwei Minuten; ein kostenloses Claude-Konto genügt.",
                "El conector se instala una vez, en dos minutos; basta con una cuenta gratuita de Claude.",
                "Il connettore si installa una volta, in due minuti; basta un account Claude gratuito.",
            },
            ["interroger"] = new[]
            {
                "Ask Claude or ChatGPT about this model",
                "Interroger cette maquette avec Claude ou ChatGPT",
                "Claude oder ChatGPT zu diesem Modell befragen",
                "Consultar este modelo con Claude o ChatGPT",
                "Interrogare questo modello con Claude o ChatGPT",
            },
            ["interroger_detail"] = new[]
            {
                "Install the NorvaRia connector in your AI: the guide opens in your browser. Then simply ask it to analyse your Revit model.",
                "Installer le connecteur NorvaRia dans votre IA : la procédure s'ouvre dans le navigateur. Ensuite, demandez-lui simplement d'analyser votre maquette Revit.",
                "Installieren Sie den NorvaRia-Connector in Ihrer KI: die Anleitung öffnet sich im Browser. Bitten Sie sie dann einfach, Ihr Revit-Modell zu analysieren.",
                "Instale el conector NorvaRia en su IA: la guía se abre en el navegador. Luego pídale simplemente que analice su modelo Revit.",
                "Installa il connettore NorvaRia nella tua IA: la guida si apre nel browser. Poi chiedile semplicemente di analizzare il tuo modello Revit.",
            },
            ["fermer"] = new[] { "Close", "Fermer", "Schließen", "Cerrar", "Chiudi" },

            // --- Fenêtre de connexion ---
            ["fen_titre"] = new[]
            {
                "NorvaRia — connection",
                "NorvaRia — connexion",
                "NorvaRia — Verbindung",
                "NorvaRia — conexión",
                "NorvaRia — connessione",
            },
            ["verifier"] = new[]
            {
                "Check the connection with NorvaRia",
                "Vérifier la connexion avec NorvaRia",
                "Verbindung mit NorvaRia prüfen",
                "Comprobar la conexión con NorvaRia",
                "Verifica la connessione con NorvaRia",
            },
            ["site_verif"] = new[] { "Site {0}: checking…", "Site {0} : vérification…", "Website {0}: wird geprüft…", "Sitio {0}: comprobando…", "Sito {0}: verifica…" },
            ["cle_verif"] = new[] { "Key: checking…", "Clé : vérification…", "Schlüssel: wird geprüft…", "Clave: comprobando…", "Chiave: verifica…" },
            ["ecoute_verif"] = new[] { "Revit listening: checking…", "Écoute de Revit : vérification…", "Revit hört zu: wird geprüft…", "Escucha de Revit: comprobando…", "Ascolto di Revit: verifica…" },
            ["site_ok"] = new[] { "Site reached: {0}", "Site joint : {0}", "Website erreicht: {0}", "Sitio alcanzado: {0}", "Sito raggiunto: {0}" },
            ["site_ko"] = new[] { "Site unreachable: {0}", "Site injoignable : {0}", "Website nicht erreichbar: {0}", "Sitio inalcanzable: {0}", "Sito irraggiungibile: {0}" },
            ["cle_absente"] = new[] { "No key saved: paste it below.", "Aucune clé enregistrée : collez-la ci-dessous.", "Kein Schlüssel gespeichert: unten einfügen.", "Ninguna clave guardada: péguela abajo.", "Nessuna chiave salvata: incollala qui sotto." },
            ["ecoute_sans_cle"] = new[] { "Revit listening: a key is needed first.", "Écoute de Revit : il faut d'abord une clé.", "Revit hört zu: zuerst wird ein Schlüssel benötigt.", "Escucha de Revit: primero se necesita una clave.", "Ascolto di Revit: serve prima una chiave." },
            ["non_etablie"] = new[] { "Connection not established.", "Connexion non établie.", "Verbindung nicht hergestellt.", "Conexión no establecida.", "Connessione non stabilita." },
            ["etablie"] = new[] { "Connection established with NorvaRia.", "Connexion établie avec NorvaRia.", "Verbindung mit NorvaRia hergestellt.", "Conexión establecida con NorvaRia.", "Connessione stabilita con NorvaRia." },
            ["premier_contact"] = new[] { "Revit listening: waiting for the first contact…", "Écoute de Revit : en attente du premier contact…", "Revit hört zu: warte auf den ersten Kontakt…", "Escucha de Revit: esperando el primer contacto…", "Ascolto di Revit: in attesa del primo contatto…" },
            ["cle_ok"] = new[] { "Key valid — account {0}", "Clé valable — compte {0}", "Schlüssel gültig — Konto {0}", "Clave válida — cuenta {0}", "Chiave valida — account {0}" },
            ["cle_ko"] = new[] { "Key: {0}", "Clé : {0}", "Schlüssel: {0}", "Clave: {0}", "Chiave: {0}" },
            ["cle_refusee_raison"] = new[] { "key refused (replaced or deleted on the site)", "clé refusée (remplacée ou supprimée sur le site)", "Schlüssel abgelehnt (auf der Website ersetzt oder gelöscht)", "clave rechazada (reemplazada o eliminada en el sitio)", "chiave rifiutata (sostituita o eliminata sul sito)" },
            ["non_verifiee"] = new[] { "not checked", "non vérifiée", "nicht geprüft", "no comprobada", "non verificata" },
            ["ecoute_coupee"] = new[] { "Revit listening turned off (box unticked): your AI cannot request the model.", "Écoute de Revit coupée (case décochée) : votre IA ne peut pas demander la maquette.", "Revit hört nicht zu (Kästchen deaktiviert): Ihre KI kann das Modell nicht anfordern.", "Escucha de Revit desactivada (casilla sin marcar): su IA no puede solicitar el modelo.", "Ascolto di Revit disattivato (casella non spuntata): la tua IA non può richiedere il modello." },
            ["ecoute_ok"] = new[] { "Revit is listening to the site — last contact {0} s ago", "Revit écoute le site — dernier contact il y a {0} s", "Revit hört der Website zu — letzter Kontakt vor {0} s", "Revit escucha el sitio — último contacto hace {0} s", "Revit ascolta il sito — ultimo contatto {0} s fa" },
            ["ecoute_ko"] = new[]
            {
                "Revit has not reached the site recently (restart Revit if the add-in was just installed).",
                "Revit n'a pas joint le site récemment (redémarrez Revit si le module vient d'être installé).",
                "Revit hat die Website in letzter Zeit nicht erreicht (Revit neu starten, falls das Add-in gerade installiert wurde).",
                "Revit no ha contactado el sitio recientemente (reinicie Revit si el complemento se acaba de instalar).",
                "Revit non ha raggiunto il sito di recente (riavvia Revit se il componente è appena stato installato).",
            },

            ["pour_ia"] = new[] { "Ask your AI", "Demander à votre IA", "Ihre KI fragen", "Pedir a su IA", "Chiedere alla tua IA" },
            ["phrase_ia"] = new[]
            {
                "With NorvaRia, analyse the air-side pressure drops of the model open in my Revit (my Revit code: {0}).",
                "Avec NorvaRia, analyse les pertes de charge aérauliques de la maquette ouverte dans mon Revit (mon code Revit : {0}).",
                "Analysiere mit NorvaRia die luftseitigen Druckverluste des in meinem Revit geöffneten Modells (mein Revit-Code: {0}).",
                "Con NorvaRia, analiza las pérdidas de carga de aire del modelo abierto en mi Revit (mi código Revit: {0}).",
                "Con NorvaRia, analizza le perdite di carico aerauliche del modello aperto nel mio Revit (il mio codice Revit: {0}).",
            },
            ["copier_phrase"] = new[]
            {
                "Copy — then paste in Claude or ChatGPT",
                "Copier — puis coller dans Claude ou ChatGPT",
                "Kopieren — dann in Claude oder ChatGPT einfügen",
                "Copiar — luego pegar en Claude o ChatGPT",
                "Copia — poi incolla in Claude o ChatGPT",
            },
            ["copie"] = new[] { "Copied ✓", "Copié ✓", "Kopiert ✓", "Copiado ✓", "Copiato ✓" },
            ["autoriser_ecoute"] = new[]
            {
                "Let my AI request the open model (Revit listens to the site)",
                "Laisser mon IA demander la maquette ouverte (Revit écoute le site)",
                "Meiner KI erlauben, das offene Modell anzufordern (Revit hört der Website zu)",
                "Permitir que mi IA solicite el modelo abierto (Revit escucha el sitio)",
                "Consentire alla mia IA di richiedere il modello aperto (Revit ascolta il sito)",
            },
            ["brancher_ia"] = new[]
            {
                "Connect Claude or ChatGPT (NorvaRia connector, 2 minutes)",
                "Brancher Claude ou ChatGPT (connecteur NorvaRia, 2 minutes)",
                "Claude oder ChatGPT verbinden (NorvaRia-Connector, 2 Minuten)",
                "Conectar Claude o ChatGPT (conector NorvaRia, 2 minutos)",
                "Collegare Claude o ChatGPT (connettore NorvaRia, 2 minuti)",
            },
            ["cle_titre"] = new[] { "Account key", "Clé du compte", "Kontoschlüssel", "Clave de la cuenta", "Chiave dell'account" },
            ["coller_cle"] = new[] { "Paste the key created on {0}/compte:", "Collez la clé créée sur {0}/compte :", "Fügen Sie den auf {0}/compte erstellten Schlüssel ein:", "Pegue la clave creada en {0}/compte:", "Incolla la chiave creata su {0}/compte:" },
            ["enregistrer_cle"] = new[] { "Save the key", "Enregistrer la clé", "Schlüssel speichern", "Guardar la clave", "Salva la chiave" },
            ["cle_refusee"] = new[] { "Key refused: {0}", "Clé refusée : {0}", "Schlüssel abgelehnt: {0}", "Clave rechazada: {0}", "Chiave rifiutata: {0}" },
            ["cle_non_enregistree"] = new[] { "The key was not saved.", "La clé n'a pas été enregistrée.", "Der Schlüssel wurde nicht gespeichert.", "La clave no se ha guardado.", "La chiave non è stata salvata." },
            ["inconnue"] = new[] { "unknown", "inconnue", "unbekannt", "desconocida", "sconosciuta" },

            // --- Page de connexion Revit ---
            ["verifier_court"] = new[] { "Check the connection", "Vérifier la connexion", "Verbindung prüfen", "Comprobar la conexión", "Verifica la connessione" },
            ["relier_compte"] = new[] { "Connect Revit to my account", "Relier Revit à mon compte", "Revit mit meinem Konto verbinden", "Vincular Revit con mi cuenta", "Collega Revit al mio account" },
            ["attente_navigateur"] = new[] { "Confirm in your browser", "Confirmez dans votre navigateur", "Im Browser bestätigen", "Confirme en su navegador", "Conferma nel browser" },
            ["attente_navigateur_sous"] = new[] { "Sign in on the page that just opened, then click « Connect this Revit ».", "Connectez-vous sur la page qui vient de s'ouvrir, puis cliquez sur « Relier ce Revit ».", "Melden Sie sich auf der eben geöffneten Seite an und klicken Sie auf « Dieses Revit verbinden ».", "Inicie sesión en la página que se acaba de abrir y haga clic en « Vincular este Revit ».", "Accedi nella pagina appena aperta, poi fai clic su « Collega questo Revit »." },
            ["coller_une_cle"] = new[] { "I have a key to paste", "J'ai une clé à coller", "Ich habe einen Schlüssel zum Einfügen", "Tengo una clave para pegar", "Ho una chiave da incollare" },
            ["liaison_expiree"] = new[]
            {
                "The confirmation took too long. Click « Connect Revit to my account » again.",
                "La confirmation a pris trop de temps. Cliquez à nouveau sur « Relier Revit à mon compte ».",
                "Die Bestätigung hat zu lange gedauert. Klicken Sie erneut auf « Revit mit meinem Konto verbinden ».",
                "La confirmación ha tardado demasiado. Haga clic de nuevo en « Vincular Revit con mi cuenta ».",
                "La conferma ha richiesto troppo tempo. Fai di nuovo clic su « Collega Revit al mio account ».",
            },
            ["pour_revit"] = new[] { "for Revit", "pour Revit", "für Revit", "para Revit", "per Revit" },
            ["etat_connecte"] = new[] { "Connected", "Connecté", "Verbunden", "Conectado", "Connesso" },
            ["etat_non"] = new[] { "Not connected", "Non connecté", "Nicht verbunden", "No conectado", "Non connesso" },
            ["etat_verif"] = new[] { "Checking…", "Vérification…", "Wird geprüft…", "Comprobando…", "Verifica…" },
            ["etat_probleme"] = new[] { "Connection problem", "Problème de connexion", "Verbindungsproblem", "Problema de conexión", "Problema di connessione" },
            ["sous_connecte"] = new[] { "Account {0} · Revit is listening", "Compte {0} · Revit est à l'écoute", "Konto {0} · Revit hört zu", "Cuenta {0} · Revit está a la escucha", "Account {0} · Revit è in ascolto" },
            ["sous_non"] = new[]
            {
                "Link Revit to your NorvaRia account: one click, then confirm in your browser.",
                "Reliez Revit à votre compte NorvaRia : un clic, puis une confirmation dans le navigateur.",
                "Verbinden Sie Revit mit Ihrem NorvaRia-Konto: ein Klick, dann im Browser bestätigen.",
                "Vincule Revit a su cuenta NorvaRia: un clic y luego confirme en el navegador.",
                "Collega Revit al tuo account NorvaRia: un clic, poi conferma nel browser.",
            },
            ["obtenir_cle"] = new[] { "1.  Get my key", "1.  Obtenir ma clé", "1.  Meinen Schlüssel holen", "1.  Obtener mi clave", "1.  Ottieni la mia chiave" },
            ["coller_ma_cle"] = new[] { "2.  Paste my key", "2.  Coller ma clé", "2.  Meinen Schlüssel einfügen", "2.  Pegar mi clave", "2.  Incolla la mia chiave" },
            ["presse_papiers_vide"] = new[]
            {
                "No key found in the clipboard. Copy it on norvaria.com, or type it here:",
                "Aucune clé dans le presse-papiers. Copiez-la sur norvaria.com, ou saisissez-la ici :",
                "Kein Schlüssel in der Zwischenablage. Kopieren Sie ihn auf norvaria.com oder geben Sie ihn hier ein:",
                "No hay ninguna clave en el portapapeles. Cópiela en norvaria.com o escríbala aquí:",
                "Nessuna chiave negli appunti. Copiala su norvaria.com o digitala qui:",
            },
            ["valider"] = new[] { "Confirm", "Valider", "Bestätigen", "Confirmar", "Conferma" },
            ["section_ia"] = new[] { "With your AI", "Avec votre IA", "Mit Ihrer KI", "Con su IA", "Con la tua IA" },
            ["texte_ia"] = new[]
            {
                "Paste this request in Claude or ChatGPT: Revit sends the open model by itself, and the AI does the rest.",
                "Collez cette demande dans Claude ou ChatGPT : Revit envoie la maquette ouverte tout seul, l'IA fait le reste.",
                "Fügen Sie diese Anfrage in Claude oder ChatGPT ein: Revit sendet das offene Modell selbst, die KI erledigt den Rest.",
                "Pegue esta solicitud en Claude o ChatGPT: Revit envía el modelo abierto por sí solo y la IA hace el resto.",
                "Incolla questa richiesta in Claude o ChatGPT: Revit invia da solo il modello aperto, l'IA fa il resto.",
            },
            ["copier_demande"] = new[] { "Copy the request for my AI", "Copier la demande pour mon IA", "Anfrage für meine KI kopieren", "Copiar la solicitud para mi IA", "Copia la richiesta per la mia IA" },
            ["installer_connecteur"] = new[] { "Install the connector in my AI", "Installer le connecteur dans mon IA", "Connector in meiner KI installieren", "Instalar el conector en mi IA", "Installa il connettore nella mia IA" },
            ["demande_copiee"] = new[] { "Request copied — paste it in Claude or ChatGPT.", "Demande copiée — collez-la dans Claude ou ChatGPT.", "Anfrage kopiert — in Claude oder ChatGPT einfügen.", "Solicitud copiada — péguela en Claude o ChatGPT.", "Richiesta copiata — incollala in Claude o ChatGPT." },
            ["changer_cle"] = new[] { "Change key", "Changer de clé", "Schlüssel ändern", "Cambiar de clave", "Cambia chiave" },
            ["deconnecter"] = new[] { "Disconnect", "Se déconnecter", "Trennen", "Desconectar", "Disconnetti" },

            // --- Fenêtre d'envoi ---
            ["envoi_export"] = new[] { "Exporting the model…", "Export de la maquette…", "Modell wird exportiert…", "Exportando el modelo…", "Esportazione del modello…" },
            ["envoi_envoi"] = new[] { "Sending to norvaria.com", "Envoi vers norvaria.com", "Senden an norvaria.com", "Enviando a norvaria.com", "Invio a norvaria.com" },
            ["envoi_prepa"] = new[] { "Preparing the model on norvaria.com…", "Préparation de la maquette sur norvaria.com…", "Modell wird auf norvaria.com vorbereitet…", "Preparando el modelo en norvaria.com…", "Preparazione del modello su norvaria.com…" },
            ["envoi_pret"] = new[] { "Model ready", "Maquette prête", "Modell bereit", "Modelo listo", "Modello pronto" },
            ["envoi_pret_sous"] = new[] { "{0} is in your library.", "{0} est dans votre bibliothèque.", "{0} ist in Ihrer Bibliothek.", "{0} está en su biblioteca.", "{0} è nella tua libreria." },
            ["envoi_rate"] = new[] { "Sending failed", "L'envoi a échoué", "Senden fehlgeschlagen", "El envío ha fallado", "Invio non riuscito" },
            ["ouvrir_navigateur"] = new[] { "Open in my browser", "Ouvrir dans mon navigateur", "Im Browser öffnen", "Abrir en mi navegador", "Apri nel browser" },
            ["analyser_ia"] = new[] { "Analyse with my AI", "Analyser avec mon IA", "Mit meiner KI analysieren", "Analizar con mi IA", "Analizza con la mia IA" },
            ["phrase_lien"] = new[]
            {
                "Analyse this model with NorvaRia: {0}",
                "Analyse cette maquette avec NorvaRia : {0}",
                "Analysiere dieses Modell mit NorvaRia: {0}",
                "Analiza este modelo con NorvaRia: {0}",
                "Analizza questo modello con NorvaRia: {0}",
            },
            ["pieces_mo"] = new[] { "{0} elements · {1} MB", "{0} pièces · {1} Mo", "{0} Elemente · {1} MB", "{0} elementos · {1} MB", "{0} elementi · {1} MB" },
        };

        /// <summary>Fixe la langue d'après celle de Revit.</summary>
        public static void Choisir(LanguageType l)
        {
            // Only four Revit languages get a column of their own. Every other LanguageType value,
            // the English ones included, reaches the default and yields "en". The codes written
            // here must match the cases in T character for character, because T compares them as
            // plain strings. A code set here that T does not list would give English everywhere
            // without any error, and a column added to every row in Tous stays unreachable until
            // both switches gain a matching case.
            switch (l)
            {
                // French gives "fr", which T turns into column 1; after this, for example,
                // T("fermer") returns "Fermer" and T("etat_non") returns "Non connecté".
                case LanguageType.French: Langue = "fr"; break;
                // German gives "de", read by T as column 2; T("fermer") then returns "Schließen".
                case LanguageType.German: Langue = "de"; break;
                // Spanish gives "es", read by T as column 3; T("fermer") then returns "Cerrar".
                case LanguageType.Spanish: Langue = "es"; break;
                // Italian gives "it", read by T as column 4; T("fermer") then returns "Chiudi".
                case LanguageType.Italian: Langue = "it"; break;
                // Each branch overwrites Langue, so calling Choisir again with an unlisted
                // language resets it to "en", even after a French setting or a direct assignment
                // to the public field.
                default: Langue = "en"; break;
            }
        }

        /// <summary>
        /// Traduit une clé, puis y branche les arguments {0}, {1}… La clé inconnue donne la clé
        /// elle-même ; la traduction absente, l'anglais.
        /// </summary>
        public static string T(string cle, params object[] args)
        {
            // Because the lookup comes first, arguments are never applied to an unknown key.
            // T("absent", 3) gives "absent" with no exception and no formatting, whatever the
            // arguments. A null cle makes TryGetValue throw ArgumentNullException, since
            // Dictionary rejects null keys. An explicit null passed as the whole args array gets
            // past this line for a known key and fails later when args.Length is read.
            if (!Tous.TryGetValue(cle, out var colonnes)) return cle;

            // The column index into the row's five cells follows the order of the class summary,
            // with English at 0, and it must stay within 0 to 4 for every row.
            int c;
            // Langue is read afresh on each call, so a change made by Choisir or by direct
            // assignment applies from the next call on. The comparison is exact and
            // case-sensitive. Values such as "FR" or "fr-FR", and anything unlisted, all fall to
            // the default English column, as does "en" itself.
            switch (Langue)
            {
                // "fr" selects column 1. For example, T("etat_verif") then gives "Vérification…".
                case "fr": c = 1; break;
                // "de" selects column 2. For example, T("etat_verif") then gives "Wird geprüft…".
                case "de": c = 2; break;
                // "es" selects column 3. For example, T("etat_verif") then gives "Comprobando…".
                case "es": c = 3; break;
                // "it" selects column 4. For example, T("etat_verif") then gives "Verifica…".
                case "it": c = 4; break;
                // This default covers "en" and every unrecognised code, so column 0 is at once the
                // chosen English text and the fallback used on the next line.
                default: c = 0; break;
            }
            // Only a null cell falls back to the English cell at index 0; a cell holding text is
            // used as it stands. Callers pass one argument list whatever the language, so each
            // cell of a row should use the same placeholder numbers as the English cell. A French
            // cell using {1} where English uses only {0} would throw for French alone. For
            // example, T("pieces_mo", 1500, 12) gives "1500 pièces · 12 Mo" in French. A literal
            // brace must be doubled as {{ or }} when arguments are given, and is then shown
            // doubled when none are.
            var texte = colonnes[c] ?? colonnes[0];
            // With no arguments the stored text is returned untouched. A row holding {0} then
            // shows the braces literally instead of making string.Format throw a FormatException.
            // With arguments, every placeholder in the chosen cell needs a matching argument or
            // string.Format throws, and surplus arguments are ignored. Numbers are formatted with
            // the current thread culture, not with Langue. For example, T("exporte", 120, 3.5,
            // "norvaria.com") gives "120 elements exported in 3.5 s. Sending to norvaria.com…"
            // under an English culture, but "3,5 s" under a French one.
            return args.Length == 0 ? texte : string.Format(texte, args);
        }
    }
}
