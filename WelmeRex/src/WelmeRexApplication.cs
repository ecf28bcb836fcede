using System;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace WelmeRex;

/// <summary>
/// Deux boutons : l'export de la géométrie vers un fichier, et le banc des découpages.
/// </summary>
public class WelmeRexApplication : IExternalApplication
{
    public Result OnStartup(UIControlledApplication application)
    {
        // l'onglet peut déjà exister
        try { application.CreateRibbonTab("NorvaRia"); } catch { }

        var panel = application.CreateRibbonPanel("NorvaRia", "Réseaux");

        // Revit loads the command by this full class name from this assembly's location. Renaming
        // or moving WelmeRexCommand must keep the two in step.
        var bouton = new PushButtonData(
            "WelmeRexGeometrie",
            "Exporter\nla géométrie",
            Assembly.GetExecutingAssembly().Location,

            typeof(WelmeRexCommand).FullName)
        {
            ToolTip = "Écrit, pour chaque gaine, tube, fitting et équipement, ses triangles, sa classe IFC et son GUID dans un fichier sur le Bureau.",
            Image = Icone("WelmeRex.icone16.png"),
            LargeImage = Icone("WelmeRex.icone32.png"),
        };
        panel.AddItem(bouton);

        // le banc des découpages
        var banc = new PushButtonData(
            "WelmeRexDecoupages",
            "Banc :\ndécoupages",
            Assembly.GetExecutingAssembly().Location,
            typeof(WelmeRexDecoupagesCommand).FullName)
        {
            ToolTip = "Pour le banc de NorvaRia : écrit la géométrie quatre fois, avec quatre manières de la découper en triangles (un fichier chacune).",
            Image = Icone("WelmeRex.icone16.png"),
            LargeImage = Icone("WelmeRex.icone32.png"),
        };
        panel.AddItem(banc);

        return Result.Succeeded;
    }

    /// <summary>
    /// Nothing is held open, so there is nothing to release.
    /// </summary>
    public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;

    /// <summary>
    /// A missing or unreadable resource gives null, and the button then shows without an icon.
    /// </summary>
    private static ImageSource? Icone(string ressource)
    {
        try
        {
            using var flux = Assembly.GetExecutingAssembly().GetManifestResourceStream(ressource);
            if (flux == null) return null;
            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = flux;
            // OnLoad decodes the pixels now, so the stream can be disposed when the using block
            // ends. Freeze then lets WPF use the image from other threads.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception) { return null; }
    }
}
