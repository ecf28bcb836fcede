/*
 * Shows a borderless connection window that checks, links and replaces the key the extension uses
 * with the site. Montrer builds the window from the XAML body through Habillage, then wires local
 * functions and click handlers that share captured state: the site address, the connector code
 * from the last check, a flag that stops checks from overlapping, and the link identifier being
 * polled. Controler reads the stored key, asks BrinovioEnvoi.LireEtat for the status and switches
 * panels to match. Lier tests a pasted or typed key before storing it. The browser-link button
 * polls BrinovioEnvoi.LireLiaison until the site hands back a key.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.UI;

namespace WelmeRex
{
    internal static class FenetreConnexion
    {
        /// <summary>
        /// Habillage.Construire inserts this body below the shared banner and status block, and it
        /// supplies the Primaire, Secondaire and Discret styles. Every x:Name here is looked up by
        /// string in Montrer, so renaming an element means changing the matching string there too.
        /// </summary>
        const string Corps = @"
      <StackPanel x:Name='Details' Margin='80,8,22,0'>
        <TextBlock x:Name='LigneSite' FontSize='12' Foreground='#8A8E94'/>
        <TextBlock x:Name='LigneCle' FontSize='12' Foreground='#8A8E94'/>
        <TextBlock x:Name='LigneEcoute' FontSize='12' Foreground='#8A8E94' TextWrapping='Wrap'/>
      </StackPanel>

      <StackPanel x:Name='PanneauCle' Margin='22,20,22,0'>
        <Button x:Name='BoutonObtenir' Style='{StaticResource Primaire}'/>
        <Button x:Name='BoutonColler' Style='{StaticResource Discret}' HorizontalAlignment='Left' Margin='-8,6,0,0'/>
        <StackPanel x:Name='Saisie' Visibility='Collapsed' Margin='0,14,0,0'>
          <TextBlock x:Name='SaisieTexte' TextWrapping='Wrap' Foreground='#6B6F75' Margin='0,0,0,6'/>
          <Grid>
            <Grid.ColumnDefinitions><ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>
            <TextBox x:Name='SaisieCle'/>
            <Button x:Name='BoutonValider' Grid.Column='1' Style='{StaticResource Primaire}' Padding='14,8' Margin='8,0,0,0'/>
          </Grid>
        </StackPanel>
      </StackPanel>

      <StackPanel x:Name='PanneauIa' Margin='22,20,22,0' Visibility='Collapsed'>
        <Border Height='1' Background='#EEEBE5' Margin='0,0,0,16'/>
        <TextBlock x:Name='IaTitre' FontWeight='SemiBold' FontSize='14.5'/>
        <TextBlock x:Name='IaTexte' TextWrapping='Wrap' Foreground='#6B6F75' Margin='0,4,0,12'/>
        <Button x:Name='BoutonCopier' Style='{StaticResource Primaire}'/>
        <Button x:Name='BoutonConnecteur' Style='{StaticResource Secondaire}' Margin='0,8,0,0'/>
        <TextBlock x:Name='IaRetour' Foreground='#2F8A5E' Margin='2,10,0,0' TextWrapping='Wrap' Visibility='Collapsed'/>
      </StackPanel>

      <Border Margin='0,22,0,0' Background='#F7F6F2' CornerRadius='0,0,14,14' Padding='12,6'>
        <WrapPanel>
          <Button x:Name='BoutonVerifier' Style='{StaticResource Discret}'/>
          <Button x:Name='BoutonChanger' Style='{StaticResource Discret}'/>
          <Button x:Name='BoutonDeconnecter' Style='{StaticResource Discret}'/>
        </WrapPanel>
      </Border>";

        /// <summary>
        /// The window is opened with Show, so Montrer returns at once. All later work runs in event
        /// handlers on the UI thread, and they share the locals below through closures.
        /// </summary>
        public static void Montrer(UIApplication app)
        {
            var f = Habillage.Construire(Corps);
            Habillage.Proprietaire(f, app);
            // The site is read once, and every link and status line uses this value for as long as
            // the window is open.
            string site = BrinovioEnvoi.Site();
            // Stays empty until a check returns a connector code, which keeps the copy button
            // inert before then.
            string code = "";
            // Set while Controler runs, so a second call, such as Vérifier pressed during the
            // check started on load, returns at once instead of running alongside it.
            bool enCours = false;

            // Finds a button by its name in Corps and sets its label from the Textes key, so both
            // strings must match existing entries.
            Button Bouton(string nom, string cle)
            {
                var b = Habillage.El<Button>(f, nom);
                b.Content = Textes.T(cle);
                return b;
            }

            var obtenir = Bouton("BoutonObtenir", "relier_compte");
            var coller = Bouton("BoutonColler", "coller_une_cle");
            var valider = Bouton("BoutonValider", "valider");
            var copierDemande = Bouton("BoutonCopier", "copier_demande");
            var connecteur = Bouton("BoutonConnecteur", "installer_connecteur");
            var verifier = Bouton("BoutonVerifier", "verifier_court");
            var changer = Bouton("BoutonChanger", "changer_cle");
            var deconnecter = Bouton("BoutonDeconnecter", "deconnecter");
            Habillage.El<TextBlock>(f, "IaTitre").Text = Textes.T("section_ia");
            Habillage.El<TextBlock>(f, "IaTexte").Text = Textes.T("texte_ia");
            Habillage.El<TextBlock>(f, "SaisieTexte").Text = Textes.T("presse_papiers_vide");
            var saisie = Habillage.El<TextBox>(f, "SaisieCle");
            var retour = Habillage.El<TextBlock>(f, "IaRetour");

            // Fills the three detail lines, each prefixed with a tick or a cross. When the site is
            // unreachable, its error is shown on the site line only, and the key line says it was
            // not checked. A null Secondes is shown as 0.
            void Afficher(BrinovioEnvoi.EtatConnexion e)
            {
                Habillage.El<TextBlock>(f, "LigneSite").Text =
                    (e.SiteJoint ? "✓  " : "✗  ") + (e.SiteJoint ? Textes.T("site_ok", site) : Textes.T("site_ko", e.Erreur));
                Habillage.El<TextBlock>(f, "LigneCle").Text =
                    (e.CleValable ? "✓  " : "✗  ") + (e.CleValable ? Textes.T("cle_ok", e.Email) : Textes.T("cle_ko", e.SiteJoint ? e.Erreur : Textes.T("non_verifiee")));
                Habillage.El<TextBlock>(f, "LigneEcoute").Text =
                    (e.Ecoute ? "✓  " : "✗  ") + (e.Ecoute ? Textes.T("ecoute_ok", e.Secondes ?? 0) : Textes.T("ecoute_ko"));
            }

            // The no-key state: grey badge, only the key panel visible, and no change or
            // disconnect buttons.
            void EtatInitial()
            {
                Habillage.Etat(f, Habillage.Gris, "!", Textes.T("etat_non"), Textes.T("sous_non"));
                Habillage.Voir(f, "Details", false);
                Habillage.Voir(f, "PanneauCle", true);
                Habillage.Voir(f, "PanneauIa", false);
                Habillage.Voir(f, "BoutonChanger", false);
                Habillage.Voir(f, "BoutonDeconnecter", false);
            }

            // attendreEcoute is true only right after a key has been stored. With no stored key,
            // Controler shows the initial state without sending any request.
            async Task Controler(bool attendreEcoute)
            {
                if (enCours) return;
                string cle = BrinovioEnvoi.LireCle();
                if (string.IsNullOrEmpty(cle)) { EtatInitial(); return; }

                // Set before the first await; the finally block clears it and re-enables Vérifier
                // even if LireEtat throws.
                enCours = true;
                verifier.IsEnabled = false;
                try
                {
                    Habillage.Etat(f, Habillage.Gris, "…", Textes.T("etat_verif"), null);
                    var e = await BrinovioEnvoi.LireEtat(cle);
                    // Le connecteur peut mettre un moment à se déclarer ; on réessaie toutes
                    // les trois secondes, sans bloquer la fenêtre, plutôt que de montrer
                    // « hors ligne » pour rien.
                    for (int tours = 0; attendreEcoute && e.CleValable && !e.Ecoute && tours < 9; tours++)
                    {
                        // At most 9 retries of 3 seconds each, so about 27 seconds plus request
                        // time. The loop stops as soon as Ecoute is true or the key is no longer
                        // valid.
                        Habillage.Etat(f, Habillage.Gris, "…", Textes.T("etat_verif"), Textes.T("premier_contact"));
                        await Task.Delay(3000);
                        e = await BrinovioEnvoi.LireEtat(cle);
                    }

                    Afficher(e);
                    // The details are shown only when at least one of the three checks fails. If
                    // all three pass, they stay hidden.
                    Habillage.Voir(f, "Details", !e.SiteJoint || !e.CleValable || !e.Ecoute);
                    Habillage.Voir(f, "BoutonChanger", true);
                    Habillage.Voir(f, "BoutonDeconnecter", true);
                    // Refreshed on every check, with a null code stored as an empty string.
                    code = e.Code ?? "";

                    if (e.SiteJoint && e.CleValable && e.Ecoute)
                    {
                        Habillage.Etat(f, Habillage.Vert, "✓", Textes.T("etat_connecte"), Textes.T("sous_connecte", e.Email));
                        Habillage.Voir(f, "PanneauCle", false);
                        Habillage.Voir(f, "PanneauIa", true);
                    }
                    else
                    {
                        // Reports the first failure in the order site, key, listening.
                        string raison = !e.SiteJoint ? Textes.T("site_ko", e.Erreur)
                                 : !e.CleValable ? Textes.T("cle_ko", e.Erreur)
                                 : Textes.T("ecoute_ko");
                        // Orange only when the site and the key are fine and only listening fails;
                        // red in every other case.
                        Habillage.Etat(f, e.SiteJoint && e.CleValable ? Habillage.Orange : Habillage.Rouge, "!", Textes.T("etat_probleme"), raison);
                        // La clé peut être valable sans que le connecteur écoute : dans ce
                        // cas on ne demande pas une nouvelle clé.
                        Habillage.Voir(f, "PanneauCle", e.SiteJoint && !e.CleValable);
                        Habillage.Voir(f, "PanneauIa", false);
                    }
                }
                finally { enCours = false; verifier.IsEnabled = true; }
            }

            // Checks the prefix before sending anything, then validates with LireEtat before
            // EcrireCle, so a rejected key never replaces the stored one. For example, "
            // brinovio_x " is trimmed to "brinovio_x" before the test.
            async Task Lier(string cle)
            {
                cle = (cle ?? "").Trim();
                if (!cle.StartsWith("brinovio_"))
                {
                    // Ce qui n’a pas le préfixe d’une clé n’est pas envoyé : on ouvre la
                    // saisie manuelle à la place.
                    Habillage.Voir(f, "Saisie", true);
                    saisie.Focus();
                    return;
                }
                Habillage.Etat(f, Habillage.Gris, "…", Textes.T("etat_verif"), null);
                var e = await BrinovioEnvoi.LireEtat(cle);
                if (!e.CleValable)
                {
                    // An empty Erreur is replaced by the "inconnue" text so the message always
                    // gives a reason.
                    Habillage.Etat(f, Habillage.Rouge, "!", Textes.T("cle_non_enregistree"), Textes.T("cle_refusee", e.Erreur.Length > 0 ? e.Erreur : Textes.T("inconnue")));
                    Habillage.Voir(f, "Saisie", true);
                    return;
                }
                BrinovioEnvoi.EcrireCle(cle);
                // Clears and hides manual entry only after the key has been stored.
                saisie.Text = "";
                Habillage.Voir(f, "Saisie", false);
                // On attend l’écoute tout de suite : le laisser hors ligne là-dessus
                // ferait croire à un échec.
                await Controler(true);
            }

            // Aucune clé à copier-coller : le navigateur ouvre la page de liaison, et
            // l’extension interroge le site jusqu’à recevoir la clé.
            string liaisonEnCours = null;
            // Disabled while polling, so only one link runs at a time. The loop ends when the key
            // arrives, the window is hidden or closed, 15 minutes pass, or the site reports the
            // link as expired or invalid.
            obtenir.Click += async (sender, e) =>
            {
                string ident = BrinovioEnvoi.NouvelleLiaison();
                liaisonEnCours = ident;
                BrinovioEnvoi.Ouvrir(site + "/revit?liaison=" + ident);
                Habillage.Etat(f, Habillage.Gris, "…", Textes.T("attente_navigateur"), Textes.T("attente_navigateur_sous"));
                obtenir.IsEnabled = false;
                // The deadline is measured on the local clock.
                DateTime fin = DateTime.Now.AddMinutes(15);
                try
                {
                    // Each turn waits 2 seconds before asking, so the first query comes 2 seconds
                    // after the browser opens, with at most about 450 queries in 15 minutes.
                    while (liaisonEnCours == ident && f.IsVisible && DateTime.Now < fin)
                    {
                        await Task.Delay(2000);
                        var (etat, cle) = await BrinovioEnvoi.LireLiaison(ident);
                        if (etat == "liee" && !string.IsNullOrEmpty(cle))
                        {
                            BrinovioEnvoi.EcrireCle(cle);
                            // Clearing the identifier keeps the expiry message below from
                            // appearing after a success.
                            liaisonEnCours = null;
                            // Brings the window back in front of the browser; an exception here is
                            // ignored.
                            try { f.Activate(); } catch (Exception) { }
                            await Controler(true);
                            return;
                        }
                        if (etat == "expiree" || etat == "invalide") break;
                    }
                    // Reached only if no key arrived. The expiry message is shown only when this
                    // link is still current and the window is still open.
                    if (liaisonEnCours == ident && f.IsVisible)
                        Habillage.Etat(f, Habillage.Orange, "!", Textes.T("etat_non"), Textes.T("liaison_expiree"));
                }
                finally { obtenir.IsEnabled = true; }
            };
            // If reading the clipboard fails, the text stays empty; Lier then finds no prefix and
            // opens manual entry.
            coller.Click += async (sender, e) =>
            {
                string cle = "";
                try { cle = Clipboard.GetText(); } catch (Exception) { }
                await Lier(cle);
            };
            valider.Click += async (sender, e) => await Lier(saisie.Text);
            // Enter in the key field submits it, the same as the Valider button.
            saisie.KeyDown += async (sender, e) =>
            {
                if (e.Key == Key.Enter) await Lier(saisie.Text);
            };

            // Does nothing until a check has stored a connector code.
            copierDemande.Click += (sender, e) =>
            {
                if (code.Length == 0) return;
                // La demande à envoyer à l’IA, déjà prête, avec le code du connecteur.
                Habillage.Copier(Textes.T("phrase_ia", code));
                retour.Text = Textes.T("demande_copiee");
                retour.Visibility = Visibility.Visible;
            };
            connecteur.Click += (sender, e) => BrinovioEnvoi.Ouvrir(site + "/ai");
            verifier.Click += async (sender, e) => await Controler(false);
            // Only shows the key panel again; the stored key is replaced only when Lier succeeds.
            changer.Click += (sender, e) =>
            {
                Habillage.Voir(f, "Saisie", false);
                Habillage.Voir(f, "PanneauCle", true);
                Habillage.Voir(f, "PanneauIa", false);
            };
            // Passes null to EcrireCle, then resets the display to the no-key state.
            deconnecter.Click += (sender, e) => { BrinovioEnvoi.EcrireCle(null); EtatInitial(); };

            // The first check runs once the window has loaded and does not wait for listening, so
            // a connector that is not listening shows as a problem right away.
            f.Loaded += async (sender, e) => await Controler(false);
            f.Show();
        }
    }
}
