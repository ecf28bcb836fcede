// Stand-in de l'API de Revit : les gaines, les tubes et les raccords.
namespace Autodesk.Revit.DB.Mechanical
{
    public class Duct : MEPCurve { }

    public class MechanicalFitting : MEPModel
    {
        public PartType PartType { get; internal set; }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : MEPCurve { }
}
