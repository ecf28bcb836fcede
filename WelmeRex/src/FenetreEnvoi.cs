/*
 * Builds the upload window from a XAML fragment, shows it, exports the current Revit model, then
 * uploads the export on a background task while the window tracks progress. Everything up to and
 * including the export runs on the calling thread. Only Transmettre runs inside Task.Run, and each
 * window change made from there is posted through the window's Dispatcher. The window ends in one
 * of two states: red on a missing key, export error or upload exception, or green with action
 * buttons on success. The exported file is deleted after the upload attempt either way.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;

namespace WelmeRex
{
    /// <summary>
    /// Envoi du modèle depuis Revit, dans la charte du site.
    /// </summary>
    internal static class FenetreEnvoi
    {
        /// <summary>
        /// XAML body handed to Habillage.Construire; the x:Name values here (Barre, BarrePleine,
        /// Actions, IaRetour, BoutonConnecteur, BoutonFermer) must match the names looked up in
        /// Lancer.
        /// </summary>
        private const string Corps = """

      <Border x:Name='Barre' Margin='80,14,22,0' Height='6' CornerRadius='3' Background='#EEEBE5'>
        <Border x:Name='BarrePleine' HorizontalAlignment='Left' Width='0' CornerRadius='3' Background='#2F6F5E'/>
      </Border>
      <StackPanel x:Name='Actions' Margin='22,20,22,0' Visibility='Collapsed'>
        <Button x:Name='BoutonOuvrir' Style='{StaticResource Primaire}'/>
        <Button x:Name='BoutonIa' Style='{StaticResource Secondaire}' Margin='0,8,0,0'/>
        <TextBlock x:Name='IaRetour' Foreground='#2F8A5E' Margin='2,10,0,0' TextWrapping='Wrap' Visibility='Collapsed'/>
        <Button x:Name='BoutonConnecteur' Style='{StaticResource Discret}' HorizontalAlignment='Left' Margin='-8,2,0,0' Visibility='Collapsed'/>
      </StackPanel>
      <Border Margin='0,22,0,0' Background='#F7F6F2' CornerRadius='0,0,14,14' Padding='12,6'>
        <Button x:Name='BoutonFermer' Style='{StaticResource Discret}' HorizontalAlignment='Right'/>
      </Border>
""";

        public static void Lancer(UIApplication app)
        {
            Window f = Habillage.Construire(Corps);
            Habillage.Proprietaire(f, app);
            string site = BrinovioEnvoi.Site();

            Border barre = Habillage.El<Border>(f, "Barre");
            Border pleine = Habillage.El<Border>(f, "BarrePleine");

            Button fermer = Habillage.El<Button>(f, "BoutonFermer");
            fermer.Content = Textes.T("fermer");
            fermer.Click += (s, e) => f.Close();

            Button ouvrir = Habillage.El<Button>(f, "BoutonOuvrir");
            ouvrir.Content = Textes.T("ouvrir_navigateur");

            Button boutonIa = Habillage.El<Button>(f, "BoutonIa");
            boutonIa.Content = Textes.T("analyser_ia");

            Button connecteur = Habillage.El<Button>(f, "BoutonConnecteur");
            connecteur.Content = Textes.T("installer_connecteur") + "  →";
            connecteur.Click += (s, e) => BrinovioEnvoi.Ouvrir(site + "/ai");

            // Clears any opacity pulse that Progression started, hides the bar and shows the red
            // state; it only touches the window, so background code reaches it through the
            // Dispatcher.
            void EtatErreur(string raison)
            {
                pleine.BeginAnimation(UIElement.OpacityProperty, null);
                Habillage.Voir(f, "Barre", false);
                Habillage.Etat(f, Habillage.Rouge, "!", Textes.T("envoi_rate"), raison);
            }

            // The window is shown in the exporting state before the synchronous export below
            // starts.
            Habillage.Etat(f, Habillage.Gris, "…", Textes.T("envoi_export"), null);
            f.Show();
            Habillage.Dessiner(f);

            string cle = BrinovioEnvoi.LireCle();
            // Without a key, the method stops here, before any export is made.
            if (string.IsNullOrEmpty(cle))
            {
                EtatErreur(Textes.T("sans_cle", site));
                return;
            }

            // A non-null Erreur means no file to upload, so the method returns before starting the
            // background task.
            BrinovioEnvoi.Export export = BrinovioEnvoi.Exporter(app);
            if (export.Erreur is not null)
            {
                EtatErreur(export.Erreur);
                return;
            }

            string detail = Textes.T("pieces_mo", export.Pieces, export.Mo.ToString("F0"));

            // Called by Transmettre from the background thread, so each update is posted to the
            // window. In the "envoi" phase, part 0.42 with a 300-pixel bar gives a fill of 126
            // pixels and a "42 %" label. Math.Min keeps the fill within the bar when part exceeds
            // 1.
            void Progression(string phase, double part)
            {
                f.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (phase == "envoi")
                    {
                        pleine.Width = Math.Max(0, barre.ActualWidth * Math.Min(1.0, part));
                        Habillage.Etat(f, Habillage.Gris, "…", Textes.T("envoi_envoi") + $"  {part * 100:F0} %", detail);
                        return;
                    }
                    // For any other phase, the bar is drawn full and its opacity pulses between
                    // 1.0 and 0.35 every 0.8 s, reversing indefinitely until the success or error
                    // path clears it with null.
                    pleine.Width = barre.ActualWidth;
                    Habillage.Etat(f, Habillage.Gris, "…", Textes.T("envoi_prepa"), detail);
                    pleine.BeginAnimation(UIElement.OpacityProperty,
                        new System.Windows.Media.Animation.DoubleAnimation(1.0, 0.35, TimeSpan.FromSeconds(0.8))
                        {
                            AutoReverse = true,
                            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                        });
                }));
            }

            Habillage.Etat(f, Habillage.Gris, "…", Textes.T("envoi_envoi"), detail);

            Task.Run(() =>
            {
                try
                {
                    BrinovioEnvoi.Resultat r = BrinovioEnvoi.Transmettre(site, cle, null, export.Chemin, Progression);
                    BrinovioEnvoi.Noter("envoyé : " + r.Lien);
                    f.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        pleine.BeginAnimation(UIElement.OpacityProperty, null);
                        Habillage.Voir(f, "Barre", false);
                        Habillage.Etat(f, Habillage.Vert, "✓", Textes.T("envoi_pret"), Textes.T("envoi_pret_sous", r.Nom ?? export.Titre));
                        Habillage.Voir(f, "Actions", true);
                        // The handlers are attached only after success so they can capture r;
                        // until then the Actions panel stays collapsed.
                        ouvrir.Click += (_, _) => BrinovioEnvoi.Ouvrir(r.Lien);
                        boutonIa.Click += (_, _) =>
                        {
                            // With no JetonIa, the button does nothing and the connector link
                            // stays hidden.
                            if (string.IsNullOrEmpty(r.JetonIa))
                            {
                                return;
                            }
                            Habillage.Copier(Textes.T("phrase_lien", site + "/ia/" + r.JetonIa));
                            TextBlock retour = Habillage.El<TextBlock>(f, "IaRetour");
                            retour.Text = Textes.T("demande_copiee");
                            retour.Visibility = Visibility.Visible;
                            Habillage.Voir(f, "BoutonConnecteur", true);
                        };
                    }));
                }
                catch (Exception e)
                {
                    BrinovioEnvoi.Noter("envoi : " + e);
                    // Shows the inner exception's message when there is one, since that is usually
                    // the more specific cause.
                    f.Dispatcher.BeginInvoke(new Action(() => EtatErreur((e.InnerException ?? e).Message)));
                }
                finally
                {
                    // Runs on success and on failure; a failed delete is ignored so it cannot
                    // replace the state already shown.
                    try { File.Delete(export.Chemin); } catch (Exception) { }
                }
            });
        }
    }
}
