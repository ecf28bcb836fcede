using System;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Controls;
using Autodesk.Revit.UI;

namespace WelmeRex
{
    /// <summary>
    /// L’habillage commun à toutes les fenêtres de l’extension : fenêtre sans bordure,
    /// coins arrondis, ombre, bandeau avec le logo, et les styles de boutons partagés.
    /// Une seule feuille de style, mise à jour en un seul endroit, plutôt qu’une dans
    /// chaque fenêtre.
    /// </summary>
    internal static class Habillage
    {
        /// <summary>
        /// Hex colour strings for the status dot, passed to Pinceau through Etat. Gray marks both
        /// the unknown state and a check in progress.
        /// </summary>
        public const string Vert = "#2F8A5E";   // connecté
        public const string Rouge = "#B03A2E";   // problème
        public const string Orange = "#B8741A";  // avertissement
        public const string Gris = "#C9C5BC";    // inconnu

        /// <summary>
        /// Status block placed between the banner and each window's body. Etat looks up Pastille,
        /// Signe, EtatTitre and EtatSous by name, so a body must not reuse these names.
        /// </summary>
        private const string BlocEtat = @"
      <Grid Margin='22,20,22,0'>
        <Grid.ColumnDefinitions><ColumnDefinition Width='Auto'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>
        <Grid Width='44' Height='44' VerticalAlignment='Top'>
          <Ellipse x:Name='Pastille' Fill='#C9C5BC'/>
          <TextBlock x:Name='Signe' Text='…' FontSize='19' FontWeight='Bold' Foreground='White'
                     FontFamily='Segoe UI Symbol' HorizontalAlignment='Center' VerticalAlignment='Center'/>
        </Grid>
        <StackPanel Grid.Column='1' Margin='14,1,0,0' VerticalAlignment='Center'>
          <TextBlock x:Name='EtatTitre' FontSize='18' FontWeight='SemiBold'/>
          <TextBlock x:Name='EtatSous' Foreground='#6B6F75' TextWrapping='Wrap' Margin='0,2,0,0'/>
        </StackPanel>
      </Grid>";

        /// <summary>
        /// Le squelette d’une fenêtre : pas de barre Windows, un bandeau de marque, le bloc
        /// d’état, puis le corps propre à chaque fenêtre.
        /// </summary>
        public static Window Construire(string corps)
        {
            // The markup uses single quotes so it fits in a verbatim string. The body is pasted in
            // as raw text and shares the window's name scope, so its x:Name values must be unique
            // across banner, status block and body.
            string xaml = @"
<Window xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        WindowStyle='None' AllowsTransparency='True' Background='Transparent'
        ResizeMode='NoResize' SizeToContent='Height' Width='500'
        WindowStartupLocation='CenterOwner' ShowInTaskbar='False'
        FontFamily='Segoe UI' FontSize='13.5' Foreground='#16191D'
        TextOptions.TextFormattingMode='Display' UseLayoutRounding='True'>
  <Window.Resources>
    <Style x:Key='Base' TargetType='Button'>
      <Setter Property='Cursor' Value='Hand'/>
      <Setter Property='FocusVisualStyle' Value='{x:Null}'/>
      <Setter Property='HorizontalContentAlignment' Value='Center'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='Button'>
            <Border x:Name='Fond' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}'
                    BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='8' Padding='{TemplateBinding Padding}'>
              <ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Fond' Property='Opacity' Value='0.86'/></Trigger>
              <Trigger Property='IsPressed' Value='True'><Setter TargetName='Fond' Property='Opacity' Value='0.72'/></Trigger>
              <Trigger Property='IsEnabled' Value='False'><Setter TargetName='Fond' Property='Opacity' Value='0.45'/></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key='Primaire' TargetType='Button' BasedOn='{StaticResource Base}'>
      <Setter Property='Background' Value='#2F6F5E'/>
      <Setter Property='Foreground' Value='White'/>
      <Setter Property='BorderThickness' Value='0'/>
      <Setter Property='Padding' Value='16,11'/>
      <Setter Property='FontWeight' Value='SemiBold'/>
    </Style>
    <Style x:Key='Secondaire' TargetType='Button' BasedOn='{StaticResource Base}'>
      <Setter Property='Background' Value='White'/>
      <Setter Property='Foreground' Value='#16191D'/>
      <Setter Property='BorderBrush' Value='#D9D6CE'/>
      <Setter Property='BorderThickness' Value='1'/>
      <Setter Property='Padding' Value='16,10'/>
    </Style>
    <Style x:Key='Discret' TargetType='Button' BasedOn='{StaticResource Base}'>
      <Setter Property='Background' Value='Transparent'/>
      <Setter Property='Foreground' Value='#5C5F63'/>
      <Setter Property='BorderThickness' Value='0'/>
      <Setter Property='Padding' Value='10,6'/>
      <Setter Property='FontSize' Value='12.5'/>
    </Style>
    <Style x:Key='Croix' TargetType='Button' BasedOn='{StaticResource Base}'>
      <Setter Property='Background' Value='Transparent'/>
      <Setter Property='Foreground' Value='#8A8E94'/>
      <Setter Property='BorderThickness' Value='0'/>
      <Setter Property='Padding' Value='9,5'/>
      <Setter Property='FontSize' Value='13'/>
    </Style>
    <Style TargetType='TextBox'>
      <Setter Property='Padding' Value='8,7'/>
      <Setter Property='BorderBrush' Value='#D9D6CE'/>
      <Setter Property='FontFamily' Value='Consolas'/>
      <Setter Property='VerticalContentAlignment' Value='Center'/>
    </Style>
  </Window.Resources>
  <Border Margin='18' Background='White' CornerRadius='14' BorderBrush='#E6E3DC' BorderThickness='1'>
    <Border.Effect><DropShadowEffect BlurRadius='28' ShadowDepth='4' Opacity='0.22' Color='#000000'/></Border.Effect>
    <StackPanel>
      <Grid x:Name='Entete' Background='Transparent' Margin='22,16,12,0'>
        <Grid.ColumnDefinitions><ColumnDefinition Width='Auto'/><ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>
        <Image x:Name='Logo' Width='24' Height='24' VerticalAlignment='Center'/>
        <StackPanel Grid.Column='1' Orientation='Horizontal' VerticalAlignment='Center' Margin='10,0,0,0'>
          <TextBlock Text='NorvaRia' FontSize='15' FontWeight='SemiBold'/>
          <TextBlock x:Name='SousMarque' Margin='7,0,0,1' Foreground='#8A8E94' VerticalAlignment='Bottom' FontSize='12.5'/>
        </StackPanel>
        <Button x:Name='Croix' Grid.Column='2' Content='✕' Style='{StaticResource Croix}'/>
      </Grid>" + BlocEtat + corps + @"
    </StackPanel>
  </Border>
</Window>";

            // Every straight apostrophe becomes a double quote, including any inside text. Body
            // markup must therefore quote with single quotes, and its text may only use the
            // typographic ’.
            var fenetre = (Window)XamlReader.Parse(xaml.Replace('\'', '"'));
            // Icone returns null when the resource is missing or unreadable, which leaves the logo
            // blank instead of failing.
            ((Image)fenetre.FindName("Logo")).Source = Icone();
            ((TextBlock)fenetre.FindName("SousMarque")).Text = Textes.T("pour_revit");

            // Une fenêtre sans bordure ne peut plus se déplacer toute seule : on la
            // déplace depuis son bandeau.
            // DragMove throws InvalidOperationException if the left button is already released
            // when it runs. The catch keeps a quick click on the banner harmless.
            ((FrameworkElement)fenetre.FindName("Entete")).MouseLeftButtonDown += (sender, e) =>
            {
                try { fenetre.DragMove(); }
                catch (Exception) { /* un clic trop rapide ne compte pas pour un déplacement */ }
            };
            ((Button)fenetre.FindName("Croix")).Click += (sender, e) => fenetre.Close();
            // Échap ferme la fenêtre.
            fenetre.KeyDown += (sender, e) => { if (e.Key == System.Windows.Input.Key.Escape) fenetre.Close(); };
            return fenetre;
        }

        /// <summary>
        /// Rattache la fenêtre à la fenêtre principale de Revit. Si c’est impossible, elle
        /// s’ouvre au centre de l’écran.
        /// </summary>
        public static void Proprietaire(Window fenetre, UIApplication app)
        {
            // The window handle must be set as owner before Show. The CenterOwner startup location
            // in the markup depends on that owner.
            try
            {
                new System.Windows.Interop.WindowInteropHelper(fenetre).Owner = app.MainWindowHandle;
            }
            catch (Exception)
            {
                // Without an owner, CenterOwner has nothing to center on.
                fenetre.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        /// <summary>
        /// Returns null when the name is missing or has another type. Callers dereference the
        /// result directly, so every name they pass must exist in the markup.
        /// </summary>
        public static T El<T>(Window f, string nom) where T : class { return f.FindName(nom) as T; }

        public static Brush Pinceau(string couleur)
        {
            // Accepts "#RRGGBB" strings such as the constants above. A malformed string throws.
            return (Brush)new BrushConverter().ConvertFromString(couleur);
        }

        /// <summary>Pastille de statut + deux lignes.</summary>
        public static void Etat(Window f, string couleur, string signe, string titre, string sous)
        {
            El<Ellipse>(f, "Pastille").Fill = Pinceau(couleur);
            // Works only on windows from Construire, which carry the status block.
            El<TextBlock>(f, "Signe").Text = signe;
            El<TextBlock>(f, "EtatTitre").Text = titre;
            var s = El<TextBlock>(f, "EtatSous");
            s.Text = sous ?? "";
            // A null or empty second line is collapsed, so the title stands alone beside the dot.
            s.Visibility = string.IsNullOrEmpty(sous) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Affiche ou masque un élément par son nom.</summary>
        public static void Voir(Window f, string nom, bool oui)
        {
            // Unknown names are ignored, unlike El callers, which fail on them.
            var e = f.FindName(nom) as UIElement;
            if (e != null) e.Visibility = oui ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Force un rendu avant une opération longue, pour que la fenêtre ne reste pas
        /// blanche pendant l’attente.
        /// </summary>
        public static void Dessiner(Window f)
        {
            f.UpdateLayout();
            // An empty action queued at Background priority returns only after the higher-priority
            // layout and render work has run. This is what gets the window painted before the
            // caller blocks.
            f.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, (Action)(() => { }));
        }

        private static ImageSource Icone()
        {
            try
            {
                // The resource name is the default namespace followed by the file name.
                using var flux = Assembly.GetExecutingAssembly().GetManifestResourceStream("WelmeRex.icone32.png");
                if (flux == null) return null;
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = flux;
                // OnLoad decodes the whole image now, before the using block disposes the stream.
                // Freeze makes the bitmap read-only and usable from any thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Copie un texte dans le presse-papiers de Windows ; renvoie false en cas
        /// d’échec.</summary>
        public static bool Copier(string texte)
        {
            // The clipboard can be held open by another process, which makes SetText throw. That
            // case is reported as false.
            try { Clipboard.SetText(texte); return true; }
            catch (Exception) { return false; }
        }
    }
}
