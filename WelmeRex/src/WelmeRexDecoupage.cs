/*
 * Defines named tessellation settings and a read-only Revit command that exports the open model
 * once per setting so the results can be compared. Each Decoupage carries a name that becomes a
 * file-name suffix. It also holds an optional per-element factory for
 * SolidOrShellTessellationControls and a Couture flag. The command walks PourLeBanc, builds a path
 * with WelmeRexCommand.Chemin and exports with WelmeRexCommand.Exporter. It gathers one summary
 * line per setting into a single dialog.
 */
using System;
using System.IO.Compression;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace WelmeRex;

/// <summary>
/// Le banc de NorvaRia : la même géométrie, quatre fois, avec quatre manières de la découper en triangles.
/// </summary>
internal sealed class Decoupage
{
    /// <summary>
    /// Appended after "__" in the output file name, so each setting needs a distinct value or runs
    /// overwrite each other's file.
    /// </summary>
    public string? Nom;
    /// <summary>
    /// Takes the element so the controls can vary per element, as CommeIfc does; left null for the
    /// face-based settings.
    /// </summary>
    public Func<Element, SolidOrShellTessellationControls>? Controles;
    public bool Couture;

    /// <summary>
    /// Faces is also the tessellation used for uploads (BrinovioEnvoi.Exporter), so changing it
    /// changes what is sent to the site as well as this benchmark.
    /// </summary>
    public static readonly Decoupage Faces = new() { Nom = "faces", Controles = null };

    /// <summary>
    /// Not listed in PourLeBanc, so the bench never writes it.
    /// </summary>
    public static readonly Decoupage FacesCousues = new() { Nom = "faces_cousues", Controles = null, Couture = true };

    /// <summary>
    /// Array order is the order of the runs and of the lines in the summary dialog.
    /// </summary>
    public static readonly Decoupage[] PourLeBanc =
    {
        Faces,
        new() { Nom = "solide", Controles = _ => new SolidOrShellTessellationControls() },
        new() { Nom = "grossier", Controles = _ => Grossier() },
        new() { Nom = "comme_ifc", Controles = CommeIfc },
    };

    /// <summary>
    /// LevelOfDetail 0.25 sits near the low end of the 0 to 1 scale, giving fewer triangles, and
    /// MinAngleInTriangle 0 drops the minimum-angle constraint.
    /// </summary>
    private static SolidOrShellTessellationControls Grossier() => new()
    {
        LevelOfDetail = 0.25,
        MinAngleInTriangle = 0,
    };

    /// <summary>
    /// Only mechanical fittings whose part type is Elbow, Tee or Cross get tuned values; every
    /// other element gets default controls.
    /// </summary>
    private static SolidOrShellTessellationControls CommeIfc(Element e)
    {
        var c = new SolidOrShellTessellationControls();
        PartType? type = null;
        // Reading MEPModel or PartType may throw; type then stays null and the element falls back
        // to defaults.
        try
        {
            if (e is FamilyInstance { MEPModel: Autodesk.Revit.DB.Mechanical.MechanicalFitting raccord })
                type = raccord.PartType;
        }
        catch (Exception)
        {
        }

        // trois finesses : précision, densité, angle externe minimal entre triangles.
        (double precision, double densite, double angle)? f = type switch
        {
            PartType.Elbow => (0.84, 0.40, 1.25),
            PartType.Tee => (0.84, 0.30, 1.0),
            PartType.Cross => (0.84, 0.20, 0.8),
            _ => null
        };
        if (f is null)
            return c;

        // For a Tee this sets Accuracy 0.84, LevelOfDetail 0.30, MinAngleInTriangle 0.13 and
        // MinExternalAngleBetweenTriangles 1.0.
        try
        {
            c.Accuracy = f.Value.precision;
            c.LevelOfDetail = f.Value.densite;
            c.MinAngleInTriangle = 0.13;
            c.MinExternalAngleBetweenTriangles = f.Value.angle;
            return c;
        }
        catch (Exception)
        {
            // une finesse refusée : on repasse à la défaut
            return new SolidOrShellTessellationControls();
        }
    }
}

[Transaction(TransactionMode.ReadOnly)]
public class WelmeRexDecoupagesCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        // ActiveUIDocument is null when no model is open, hence the null-conditional.
        if (document == null)
        {
            message = "Aucune maquette ouverte.";
            return Result.Failed;
        }

        var bilan = new StringBuilder();
        foreach (var decoupage in Decoupage.PourLeBanc)
        {
            // For the "grossier" setting the suffix passed is "__grossier".
            var chemin = WelmeRexCommand.Chemin(document, "__" + decoupage.Nom);
            try
            {
                var b = WelmeRexCommand.Exporter(commandData, document, decoupage, chemin);
                bilan.AppendLine($"{decoupage.Nom} : {b.Pieces} pièces, {b.Triangles:N0} triangles, {b.Secondes:F0} s, replis {b.Replis}, erreurs {b.Erreurs}");
            }
            catch (Exception ex)
            {
                bilan.AppendLine($"{decoupage.Nom} : ÉCHEC ({ex.Message})");
            }
        }

        bilan.AppendLine();
        bilan.AppendLine("Fichiers sur le Bureau : brinovio_<maquette>__<découpage>.json.gz");
        TaskDialog.Show("NorvaRia - banc", bilan.ToString());
        return Result.Succeeded;
    }
}
