/*
 * Runs a background long-polling loop that asks the site for pending deposit requests and hands
 * each token to Revit through an ExternalEvent. On every pass the thread rereads the site address,
 * the protected key and an opt-out file from the per-user roaming folder, so edits there take
 * effect without a restart. Tokens go through the shared Demandes queue: the thread enqueues and
 * raises the event, then GestionnaireSite dequeues them in the API context and calls the module's
 * Envoyer.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DalneVik
{
    /// <summary>
    /// La veille du site : Revit appelle le site (GET, attente=20) ; le site repond quand une demande d'envoi
    /// existe, ou au bout de l'attente. Revit recommence alors aussitot.
    ///
    /// La cle part en en-tete Authorization (et non dans l'adresse) : les outils IT surveillent les adresses.
    /// </summary>
    internal static class VeilleDuSite
    {
        /// <summary>
        /// Concurrent because the polling thread writes to it and Revit's thread reads from it.
        /// </summary>
        internal static readonly ConcurrentQueue<string> Demandes = new ConcurrentQueue<string>();
        private static Thread? _fil;
        /// <summary>
        /// Volatile so the loop sees the stop flag set by OnShutdown.
        /// </summary>
        private static volatile bool _arret;
        private static string Dossier => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorvaRia");

        internal static void Demarrer(ExternalEvent evenement)
        {
            // A background thread never keeps Revit's process alive on exit.
            _fil = new Thread(() => Boucle(evenement)) { IsBackground = true, Name = "NorvaRia - veille du site" };
            _fil.Start();
        }

        internal static void Arreter() => _arret = true;

        private static string Site()
        {
            try
            {
                string fichier = Path.Combine(Dossier, "site.txt");
                if (File.Exists(fichier))
                {
                    // The trailing slash is removed so the API path can be appended; a value not
                    // starting with http falls back to the default.
                    string valeur = File.ReadAllText(fichier).Trim().TrimEnd('/');
                    if (valeur.StartsWith("http")) return valeur;
                }
            }
            catch (Exception) { }
            return "https://norvaria.com";
        }

        private static string? Cle()
        {
            try
            {
                string fichier = Path.Combine(Dossier, "cle.dat");
                if (!File.Exists(fichier)) return null;
                byte[]? dechiffre = Dpapi.Dechiffrer(File.ReadAllBytes(fichier));
                // Null when the file is missing, cannot be decrypted or cannot be read; the loop
                // then waits and tries again.
                return dechiffre != null ? Encoding.UTF8.GetString(dechiffre).Trim() : null;
            }
            catch (Exception) { return null; }
        }

        private static bool Autorisee()
        {
            try
            {
                string fichier = Path.Combine(Dossier, "veille.txt");
                // Polling stays on unless the trimmed text is exactly non; an unreadable file
                // counts as allowed.
                return !File.Exists(fichier) || File.ReadAllText(fichier).Trim() != "non";
            }
            catch (Exception) { return true; }
        }

        private static void Boucle(ExternalEvent evenement)
        {
            // The 60-second timeout leaves room for the site to hold a request for the 20 seconds
            // asked below.
            using var client = new HttpClient(new HttpClientHandler { DefaultProxyCredentials = CredentialCache.DefaultCredentials })
            {
                Timeout = TimeSpan.FromSeconds(60),
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("NorvaRia-Revit/1.0");
            // Remembers a key the site rejected, so it is not sent again until the key file yields
            // a different value.
            string cleRefusee = "";
            while (!_arret)
            {
                string? cle = Cle();
                // Missing, rejected or disabled: check again after 10 seconds.
                if (string.IsNullOrEmpty(cle) || cle == cleRefusee || !Autorisee())
                { Thread.Sleep(10000); continue; }
                try
                {
                    var req = new HttpRequestMessage(HttpMethod.Get, Site() + "/api/revit/demandes?attente=20");
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", cle);
                    using HttpResponseMessage rep = client.Send(req);
                    // A 401 marks this key refused and loops at once; the next pass then sleeps
                    // because the key matches.
                    if (rep.StatusCode == HttpStatusCode.Unauthorized) { cleRefusee = cle; continue; }
                    // Other errors back off for 30 seconds; a success loops at once into the next
                    // long poll.
                    if (!rep.IsSuccessStatusCode) { Thread.Sleep(30000); continue; }
                    string contenu = rep.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    using JsonDocument doc = JsonDocument.Parse(contenu);
                    // A response without a string jeton_depot means the wait ended empty and
                    // triggers nothing.
                    if (doc.RootElement.TryGetProperty("jeton_depot", out JsonElement jeton) && jeton.ValueKind == JsonValueKind.String)
                    {
                        Demandes.Enqueue(jeton.GetString()!);
                        evenement.Raise();
                    }
                }
                catch (Exception) { Thread.Sleep(30000); }
            }
        }
    }

    /// <summary>Appele par la veille du site : envoie la maquette demandee, dans le contexte API de Revit.</summary>
    public class GestionnaireSite : IExternalEventHandler
    {
        public string GetName() => "NorvaRia - demandes du site";

        /// <summary>
        /// Drains the whole queue in one call, so tokens queued by several raises close together
        /// are all sent even if Revit runs the event only once.
        /// </summary>
        public void Execute(UIApplication app)
        {
            // Une demande traitee a la fois : si le site en a plusieurs en file, on enchaine.
            while (VeilleDuSite.Demandes.TryDequeue(out string? jeton))
            {
                try
                {
                    // Charger runs per token, so a replaced module serves the next send.
                    Type? envoi = DalneVikApplication.Charger().GetType("WelmeRex.BrinovioEnvoi", true);
                    envoi!.GetMethod("Envoyer", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)!
                        .Invoke(null, [app, jeton]);
                }
                catch (Exception erreur)
                {
                    try
                    {
                        string dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorvaRia");
                        Directory.CreateDirectory(dossier);
                        // Failures are appended to a journal with a timestamp and the full
                        // exception, since no window reports them.
                        File.AppendAllText(Path.Combine(dossier, "journal.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "demande du site : " + (erreur.InnerException ?? erreur) + Environment.NewLine);
                    }
                    catch (Exception) { }
                }
            }
        }
    }
}
