using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;

namespace WelmeRex;

/// <summary>L'autre part de l'export complet : les catégories des domaines IFC, et les éléments montrés par MONTRER et OUVRIR.</summary>
public static partial class BrinovioTout
{
    static BrinovioTout()
    {
        // Celles de WelmeRexCommand : l'air, l'eau (avec les appareils sanitaires et les sprinklers), et ce qui sert aux deux.
        CatAir = new[] { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_DuctTerminal };
        CatEau = new[] { BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_Sprinklers };
        CatCommunes = new[] { BuiltInCategory.OST_MechanicalEquipment, BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_GenericModel };
    }

    /// <summary>Sélectionne et montre, dans la maquette active, les éléments demandés qui existent, et colore dans
    /// la vue active ceux qui ont une couleur.</summary>
    private static void Montrer(UIApplication uiapp, List<ElementId> ids, Action<string> noter, Dictionary<long, string> couleurs)
    {
        var uidoc = uiapp.ActiveUIDocument;
        if (uidoc == null) { noter("   aucune maquette active"); return; }
        var doc = uidoc.Document;
        var trouves = new List<ElementId>();
        foreach (var id in ids.Distinct())
        {
            if (doc.GetElement(id) != null) trouves.Add(id);
            else noter($"   ID {id.Value} : absent de la maquette");
        }
        if (trouves.Count == 0) { noter("   rien à montrer"); return; }
        uidoc.Selection.SetElementIds(trouves);
        uidoc.ShowElements(trouves);

        // Toutes les couleurs en une seule transaction.
        var colores = 0;
        using (var t = new Transaction(doc, "WelmeRex montrer"))
        {
            t.Start();
            foreach (var id in trouves)
                if (couleurs.TryGetValue(id.Value, out var couleur))
                {
                    doc.ActiveView.SetElementOverrides(id, new OverrideGraphicSettings().SetProjectionLineColor(Couleur(couleur)));
                    colores++;
                }
            t.Commit();
        }
        noter($"   {trouves.Count} élément(s) montré(s), {colores} coloré(s) dans la vue « {doc.ActiveView.Name} »");
    }

    private static Color Couleur(string nom) => nom switch
    {
        "ROUGE" => new Color(220, 40, 40),
        "VERT" => new Color(40, 160, 70),
        "BLEU" => new Color(40, 90, 220),
        _ => new Color(240, 140, 20),   // ORANGE
    };
}
