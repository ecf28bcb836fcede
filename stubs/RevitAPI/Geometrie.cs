// Stand-in de l'API de Revit (RevitAPI.dll) : la geometrie. Seuls les types et membres que les deux parties appellent,
// avec leur vraie arithmetique ; un solide est une boite dont les six faces planes se decoupent en triangles.
namespace Autodesk.Revit.DB;

public class XYZ
{
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public static XYZ Zero => new(0, 0, 0);
    public static XYZ BasisX => new(1, 0, 0);
    public static XYZ BasisY => new(0, 1, 0);
    public static XYZ BasisZ => new(0, 0, 1);
    public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator *(XYZ a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public double DotProduct(XYZ b) => X * b.X + Y * b.Y + Z * b.Z;
    public XYZ CrossProduct(XYZ b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
    public double GetLength() => Math.Sqrt(DotProduct(this));
    public XYZ Normalize() => this * (1 / GetLength());
    public double DistanceTo(XYZ b) => (this - b).GetLength();
    public bool IsAlmostEqualTo(XYZ b, double tolerance) => DistanceTo(b) <= tolerance;
    public override string ToString() => $"({X}, {Y}, {Z})";
}

public class Transform
{
    public XYZ Origin { get; set; } = XYZ.Zero;
    public XYZ BasisX { get; set; } = XYZ.BasisX;
    public XYZ BasisY { get; set; } = XYZ.BasisY;
    public XYZ BasisZ { get; set; } = XYZ.BasisZ;
    public static Transform Identity => new();
    public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
    public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
    public Transform Multiply(Transform droite) => new()
    {
        Origin = OfPoint(droite.Origin),
        BasisX = OfVector(droite.BasisX),
        BasisY = OfVector(droite.BasisY),
        BasisZ = OfVector(droite.BasisZ),
    };
}

public abstract class GeometryObject { }

public abstract class Curve : GeometryObject
{
    protected XYZ P0 = XYZ.Zero, P1 = XYZ.Zero;
    public XYZ GetEndPoint(int i) => i == 0 ? P0 : P1;
    public abstract double Length { get; }
}

public class Line : Curve
{
    public static Line CreateBound(XYZ p0, XYZ p1) => new() { P0 = p0, P1 = p1 };
    public XYZ Direction => (P1 - P0).Normalize();
    public override double Length => P0.DistanceTo(P1);
}

/// <summary>Un arc de cercle : aucune maquette du stand-in n'en contient.</summary>
public class Arc : Curve
{
    public XYZ Center { get; } = XYZ.Zero;
    public double Radius { get; }
    public XYZ XDirection { get; } = XYZ.BasisX;
    public XYZ YDirection { get; } = XYZ.BasisY;
    public XYZ Normal { get; } = XYZ.BasisZ;
    /// <summary>
    /// The length and radius are always zero in this stub, whereas Revit computes them from the
    /// arc.
    /// </summary>
    public override double Length => 0;
}

public class Plane
{
    public XYZ Origin { get; private init; } = XYZ.Zero;
    public XYZ XVec { get; private init; } = XYZ.BasisX;
    public XYZ YVec { get; private init; } = XYZ.BasisY;
    public XYZ Normal => XVec.CrossProduct(YVec);

    public static Plane CreateByNormalAndOrigin(XYZ normale, XYZ origine)
    {
        var n = normale.Normalize();
        var x = (Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).CrossProduct(n).Normalize();
        return new Plane { Origin = origine, XVec = x, YVec = n.CrossProduct(x) };
    }

    internal static Plane Par(XYZ origine, XYZ x, XYZ normale) =>
        new() { Origin = origine, XVec = x.Normalize(), YVec = normale.Normalize().CrossProduct(x.Normalize()) };
}

public class CurveLoop : List<Curve>
{
    /// <summary>Le plan de la boucle : son premier point, sa premiere direction, la normale de ses deux premieres.</summary>
    public Plane GetPlane()
    {
        var a = this[0].GetEndPoint(1) - this[0].GetEndPoint(0);
        var b = this[1].GetEndPoint(1) - this[1].GetEndPoint(0);
        return Plane.Par(this[0].GetEndPoint(0), a, a.CrossProduct(b));
    }
}

public class Edge
{
    private readonly Line _ligne;
    internal Edge(Line ligne) { _ligne = ligne; }
    /// <summary>
    /// The face is ignored: the edge keeps the direction of its own line, whereas Revit orients the
    /// curve to follow the face.
    /// </summary>
    public Curve AsCurveFollowingFace(Face face) => _ligne;
}

public class EdgeArray : List<Edge> { }
public class EdgeArrayArray : List<EdgeArray> { }

public class MeshTriangle
{
    private readonly XYZ[] _sommets;
    internal MeshTriangle(XYZ a, XYZ b, XYZ c) { _sommets = new[] { a, b, c }; }
    public XYZ get_Vertex(int i) => _sommets[i];
}

public class Mesh : GeometryObject
{
    private readonly List<MeshTriangle> _triangles;
    internal Mesh(List<MeshTriangle> triangles) { _triangles = triangles; }
    public int NumTriangles => _triangles.Count;
    public MeshTriangle get_Triangle(int i) => _triangles[i];
}

public abstract class Face : GeometryObject
{
    public abstract double Area { get; }
    public abstract Mesh Triangulate();
    public abstract EdgeArrayArray EdgeLoops { get; }
    public IList<CurveLoop> GetEdgesAsCurveLoops()
    {
        var boucles = new List<CurveLoop>();
        foreach (var boucle in EdgeLoops)
        {
            var courbes = new CurveLoop();
            foreach (var arete in boucle) courbes.Add(arete.AsCurveFollowingFace(this));
            boucles.Add(courbes);
        }
        return boucles;
    }
}

/// <summary>Une face rectangulaire : un coin, et ses deux cotes ; la normale sort du solide.</summary>
public class PlanarFace : Face
{
    internal readonly XYZ[] Coins;
    internal PlanarFace(XYZ origine, XYZ u, XYZ v) { Coins = new[] { origine, origine + u, origine + u + v, origine + v }; }
    public XYZ Origin => Coins[0];
    public XYZ XVector => (Coins[1] - Coins[0]).Normalize();
    public XYZ FaceNormal => (Coins[1] - Coins[0]).CrossProduct(Coins[3] - Coins[0]).Normalize();
    public XYZ YVector => FaceNormal.CrossProduct(XVector);
    public override double Area => Coins[0].DistanceTo(Coins[1]) * Coins[0].DistanceTo(Coins[3]);
    public override Mesh Triangulate() => new(new List<MeshTriangle>
    {
        new(Coins[0], Coins[1], Coins[2]),
        new(Coins[0], Coins[2], Coins[3]),
    });
    public override EdgeArrayArray EdgeLoops
    {
        get
        {
            var boucle = new EdgeArray();
            for (int i = 0; i < 4; i++) boucle.Add(new Edge(Line.CreateBound(Coins[i], Coins[(i + 1) % 4])));
            return new EdgeArrayArray { boucle };
        }
    }
}

public class FaceArray : List<Face>
{
    public int Size => Count;
}

/// <summary>Une boite : ses six faces, dans le repere donne.</summary>
public class Solid : GeometryObject
{
    public FaceArray Faces { get; } = new();
    public double Volume { get; }

    internal Solid(Transform t, double lx, double ly, double lz)
    {
        Volume = lx * ly * lz;
        XYZ P(double x, double y, double z) => t.OfPoint(new XYZ(x, y, z));
        XYZ X = t.OfVector(new XYZ(lx, 0, 0)), Y = t.OfVector(new XYZ(0, ly, 0)), Z = t.OfVector(new XYZ(0, 0, lz));
        Faces.Add(new PlanarFace(P(0, 0, 0), Y, X));
        Faces.Add(new PlanarFace(P(0, 0, lz), X, Y));
        Faces.Add(new PlanarFace(P(0, 0, 0), X, Z));
        Faces.Add(new PlanarFace(P(0, ly, 0), Z, X));
        Faces.Add(new PlanarFace(P(0, 0, 0), Z, Y));
        Faces.Add(new PlanarFace(P(lx, 0, 0), Y, Z));
    }
}

public class GeometryElement : List<GeometryObject> { }

public class GeometryInstance : GeometryObject
{
    private readonly GeometryElement _symbole;
    public Transform Transform { get; }
    internal GeometryInstance(GeometryElement symbole, Transform transform) { _symbole = symbole; Transform = transform; }
    public GeometryElement GetSymbolGeometry() => _symbole;
}

public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

/// <summary>
/// None of these settings reach get_Geometry in this stub.
/// </summary>
public class Options
{
    public ViewDetailLevel DetailLevel { get; set; }
    public bool ComputeReferences { get; set; }
    public bool IncludeNonVisibleObjects { get; set; }
}

public class SolidOrShellTessellationControls
{
    public double LevelOfDetail { get; set; } = -1;
    public double MinAngleInTriangle { get; set; }
    public double Accuracy { get; set; } = -1;
    public double MinExternalAngleBetweenTriangles { get; set; } = -1;
}

public struct TriangleInShellComponent
{
    public int VertexIndex0 { get; internal set; }
    public int VertexIndex1 { get; internal set; }
    public int VertexIndex2 { get; internal set; }
}

public class TriangulatedShellComponent
{
    internal readonly List<XYZ> Sommets = new();
    internal readonly List<TriangleInShellComponent> Triangles = new();
    public int TriangleCount => Triangles.Count;
    public TriangleInShellComponent GetTriangle(int i) => Triangles[i];
    public XYZ GetVertex(int i) => Sommets[i];
}

public class TriangulatedSolidOrShell
{
    internal readonly List<TriangulatedShellComponent> Composants = new();
    public int ShellComponentCount => Composants.Count;
    public TriangulatedShellComponent GetShellComponent(int i) => Composants[i];
}

public static class SolidUtils
{
    /// <summary>Les triangles des faces, en un seul composant dont chaque sommet n'est qu'une fois.</summary>
    public static TriangulatedSolidOrShell TessellateSolidOrShell(Solid solide, SolidOrShellTessellationControls? controles)
    {
        var composant = new TriangulatedShellComponent();
        int Indice(XYZ p)
        {
            int i = composant.Sommets.FindIndex(q => q.IsAlmostEqualTo(p, 1e-9));
            if (i >= 0) return i;
            composant.Sommets.Add(p);
            return composant.Sommets.Count - 1;
        }
        foreach (Face face in solide.Faces)
        {
            var m = face.Triangulate();
            for (int i = 0; i < m.NumTriangles; i++)
            {
                var t = m.get_Triangle(i);
                composant.Triangles.Add(new TriangleInShellComponent
                { VertexIndex0 = Indice(t.get_Vertex(0)), VertexIndex1 = Indice(t.get_Vertex(1)), VertexIndex2 = Indice(t.get_Vertex(2)) });
            }
        }
        var resultat = new TriangulatedSolidOrShell();
        resultat.Composants.Add(composant);
        return resultat;
    }
}

/// <summary>Un solide extrude le long d'une direction : sa face de bout ramenee dans le plan, et son etendue sur l'axe.</summary>
public class ExtrusionAnalyzer
{
    private Face _base = null!;
    public double StartParameter { get; private set; }
    public double EndParameter { get; private set; }

    public static ExtrusionAnalyzer Create(Solid solide, Plane plan, XYZ direction)
    {
        var d = direction.Normalize();
        var bout = solide.Faces.OfType<PlanarFace>().FirstOrDefault(f => f.FaceNormal.DotProduct(d) < -1 + 1e-9)
            ?? throw new InvalidOperationException("Le solide n'est pas une extrusion selon cette direction.");
        XYZ Ramener(XYZ p) => p - plan.Normal * (p - plan.Origin).DotProduct(plan.Normal);
        var positions = solide.Faces.OfType<PlanarFace>().SelectMany(f => f.Coins).Select(p => (p - plan.Origin).DotProduct(d)).ToList();
        return new ExtrusionAnalyzer
        {
            _base = new PlanarFace(Ramener(bout.Coins[0]), Ramener(bout.Coins[1]) - Ramener(bout.Coins[0]), Ramener(bout.Coins[3]) - Ramener(bout.Coins[0])),
            StartParameter = positions.Min(),
            EndParameter = positions.Max(),
        };
    }

    public Face GetExtrusionBase() => _base;
}
