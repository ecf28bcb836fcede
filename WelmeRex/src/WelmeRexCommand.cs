/*
 * Exports every instance of the listed MEP and model categories in the active Revit document to
 * one gzip-compressed JSON file. Each piece carries a triangle mesh in metres, IFC class hints,
 * connector ports, a profile for straight ducts and pipes, and parameter values. Execute builds
 * the desktop path and calls Exporter, which streams a header, then one buffered object per
 * element, then a summary block, all through one Utf8JsonWriter. Geometry goes from Parcourir into
 * a per-element Soudure by controlled tessellation, plain face triangulation or welding in Coudre,
 * and EcrirePiece then writes that Soudure with the element's data. Two thread-static fields, the
 * set of type ids already written and the IFC table cache, are reset by each Exporter call;
 * outside an export, EcrirePiece writes no type properties and no IFC table.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;

namespace WelmeRex;

/// <summary>
/// Export direct des éléments du modèle actif, au format JSON de la bibliothèque
/// (version 5), compressé en gzip.
///
/// Chaque élément est tessellé selon le découpage choisi. Si cette tessellation échoue,
/// l'élément est repris face par face.
///
/// Résultat : un fichier unique, sur le Bureau — brinovio_&lt;titre&gt;.json.gz.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class WelmeRexCommand : IExternalCommand
{
    /// <summary>Pieds internes de Revit → mètres.</summary>
    private const double PiedEnMetre = 0.3048;

    // Par thread, comme le cache de la table IFC.
    [ThreadStatic] private static HashSet<long>? _typesEcrits;

    /// <summary>Catégories Revit → (classe IFC, type IFC, nature du fluide).</summary>
    private static readonly Dictionary<BuiltInCategory, (string classe, string typeIfc, string nature)> Categories = new()
    {
        [BuiltInCategory.OST_DuctCurves]          = ("IfcFlowSegment", "IfcDuctSegmentType", "air"),
        [BuiltInCategory.OST_FlexDuctCurves]      = ("IfcFlowSegment", "IfcDuctSegmentType", "air"),
        [BuiltInCategory.OST_DuctFitting]         = ("IfcFlowFitting", "IfcDuctFittingType", "air"),
        [BuiltInCategory.OST_DuctAccessory]       = ("IfcFlowController", "IfcDamperType", "air"),
        [BuiltInCategory.OST_DuctTerminal]        = ("IfcFlowTerminal", "IfcAirTerminalType", "air"),
        [BuiltInCategory.OST_PipeCurves]          = ("IfcFlowSegment", "IfcPipeSegmentType", "eau"),
        [BuiltInCategory.OST_FlexPipeCurves]      = ("IfcFlowSegment", "IfcPipeSegmentType", "eau"),
        [BuiltInCategory.OST_PipeFitting]         = ("IfcFlowFitting", "IfcPipeFittingType", "eau"),
        [BuiltInCategory.OST_PipeAccessory]       = ("IfcFlowController", "IfcValveType", "eau"),
        [BuiltInCategory.OST_PlumbingFixtures]    = ("IfcFlowTerminal", "", ""),
        [BuiltInCategory.OST_Sprinklers]          = ("IfcFlowTerminal", "", ""),
        [BuiltInCategory.OST_MechanicalEquipment] = ("IfcEnergyConversionDevice", "", ""),
        [BuiltInCategory.OST_SpecialityEquipment] = ("IfcBuildingElementProxy", "", ""),
        [BuiltInCategory.OST_GenericModel]        = ("IfcBuildingElementProxy", "", ""),
    };

    /// <summary>Bilan d'un export : ce qu'il sait ne pas avoir su faire.</summary>
    internal sealed class Bilan
    {
        /// <summary>
        /// Pieces counts elements written. SansGeometrie counts elements that yielded no
        /// non-degenerate triangle. Erreurs counts elements whose processing threw and which were
        /// left out of the file.
        /// </summary>
        public int Pieces, SansGeometrie, Erreurs;
        /// <summary>
        /// A long, since it sums the triangles of every piece in the model.
        /// </summary>
        public long Triangles;
        /// <summary>
        /// These sum the per-piece Soudure counters. Replis counts solids that fell back from
        /// controlled tessellation to face triangulation; only the welding path fills the other
        /// three.
        /// </summary>
        public int Replis, PointsSoudes, PointsAPlat, AretesCoupees;
        /// <summary>
        /// Elapsed time, rounded to a tenth of a second.
        /// </summary>
        public double Secondes;
    }

    /// <summary>Triangles d'une pièce : sommets en mètres, chaque point une seule fois.</summary>
    private sealed class Soudure
    {
        /// <summary>
        /// Taken per element from the chosen cut; when it is set, each solid goes through
        /// SolidUtils.TessellateSolidOrShell first.
        /// </summary>
        public SolidOrShellTessellationControls? Controles;
        /// <summary>
        /// Incremented once for each solid whose controlled tessellation failed or gave nothing.
        /// </summary>
        public int Replis;
        /// <summary>
        /// When true and Controles is null, solids are welded by Coudre instead of being
        /// triangulated face by face.
        /// </summary>
        public bool Couture;
        /// <summary>
        /// Welding distance in Revit internal feet, taken from the application's vertex tolerance.
        /// </summary>
        public double Tolerance;
        /// <summary>
        /// Filled by Coudre, then summed into Bilan.
        /// </summary>
        public int PointsSoudes, PointsAPlat, AretesCoupees;

        /// <summary>
        /// Flat x, y, z triples in metres; vertex i occupies entries 3i to 3i+2.
        /// </summary>
        public readonly List<double> Sommets = new();
        /// <summary>
        /// Flat index triples into Sommets, one triple per triangle.
        /// </summary>
        public readonly List<int> Triangles = new();
        /// <summary>
        /// Keys are the transformed coordinates in feet, before the metre conversion, so only
        /// exactly equal coordinates share an index.
        /// </summary>
        private readonly Dictionary<(double, double, double), int> _index = new();

        /// <summary>
        /// Returns the vertex index of a point and adds the point the first time it is seen. For
        /// example, a first point (1, 0, 0) in feet gets index 0 and appends 0.3048, 0, 0. A later
        /// identical point returns 0 without growing the list, while a point differing in its last
        /// bit gets a new index.
        /// </summary>
        public int Indice(XYZ p)
        {
            var clef = (p.X, p.Y, p.Z);
            if (_index.TryGetValue(clef, out var i)) return i;
            i = Sommets.Count / 3;
            Sommets.Add(p.X * PiedEnMetre);
            Sommets.Add(p.Y * PiedEnMetre);
            Sommets.Add(p.Z * PiedEnMetre);
            _index[clef] = i;
            return i;
        }
    }

    /// <summary>
    /// Returns Succeeded whenever a document is open; failures on single elements appear only as
    /// counts in the dialog and in the file's summary block.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // With no active UI document the null-conditional yields null, which leads to the failure
        // branch below.
        var doc = commandData.Application.ActiveUIDocument?.Document;
        if (doc is null) { message = "Aucune maquette ouverte."; return Result.Failed; }

        // An empty suffix gives brinovio_<title>.json.gz. For example, a model titled "Projet:1" gives
        // brinovio_Projet_1.json.gz on the desktop.
        var fichier = Chemin(doc, "");
        // The path is computed once and shown in the dialog, so the message names the file
        // actually written.
        var bilan = Exporter(commandData, doc, Decoupage.Faces, fichier);
        TaskDialog.Show("TheNewEngineer",
            $"{bilan.Pieces} pièces exportées ({bilan.Triangles:N0} triangles) en {bilan.Secondes:F0} s.\n" +
            $"Sans géométrie : {bilan.SansGeometrie}. Erreurs : {bilan.Erreurs}.\n\nFichier : {fichier}");
        return Result.Succeeded;
    }

    /// <summary>Chemin du fichier produit, sur le Bureau.</summary>
    internal static string Chemin(Document doc, string suffixe)
    {
        // An empty title falls back to a fixed name, so the file name is never just the prefix and
        // the extension.
        var nom = string.IsNullOrEmpty(doc.Title) ? "maquette" : doc.Title;
        // Each character the platform forbids in file names is replaced by an underscore, one
        // Replace per forbidden character.
        foreach (var c in Path.GetInvalidFileNameChars()) nom = nom.Replace(c, '_');
        // The same title always maps to the same path, and File.Create truncates an existing file,
        // so a new export replaces the previous one.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "brinovio_" + nom + suffixe + ".json.gz");
    }

    /// <summary>Exporte le modèle actif selon un découpage. Appelé aussi par l'export du Bureau.</summary>
    internal static Bilan Exporter(ExternalCommandData commandData, Document doc,
        Decoupage decoupage, string chemin)
        => Exporter(commandData.Application.Application, doc, decoupage, chemin);

    /// <summary>
    /// Streams the whole export in one pass: header fields, the pieces array, then the summary, so
    /// memory holds one element's geometry and JSON at a time. Returns the same counters it writes
    /// into the summary.
    /// </summary>
    internal static Bilan Exporter(Autodesk.Revit.ApplicationServices.Application app, Document doc,
        Decoupage decoupage, string chemin)
    {
        // Started before collection, so the reported seconds include geometry reads and
        // compression.
        var depart = System.Diagnostics.Stopwatch.StartNew();
        var bilan = new Bilan();
        // Both thread-static caches are replaced here, so nothing carries over between exports:
        // type properties are written again and IFC mappings are looked up afresh.
        _typesEcrits = new HashSet<long>();
        _tableIfc = new Dictionary<long, (string? entite, string? predefini, bool exporte, bool defaut)>();

        // Seules les instances des catégories de la table sont exportées.
        var cats = new ElementMulticategoryFilter(new List<BuiltInCategory>(Categories.Keys));
        // The collector is lazy; elements are read as the loop below iterates.
        var instances = new FilteredElementCollector(doc).WhereElementIsNotElementType().WherePasses(cats);

        // Fine detail, without references or hidden objects; EcrireExtrusion rebuilds the same
        // settings for its own geometry read.
        var opts = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false, IncludeNonVisibleObjects = false };

        // The three using declarations dispose in reverse order, writer, then gzip, then file, so
        // the writer's final flush reaches the gzip stream before the gzip stream writes its
        // trailer.
        using var fs = File.Create(chemin);
        using var gz = new GZipStream(fs, CompressionLevel.Optimal);
        using var w = new Utf8JsonWriter(gz);

        w.WriteStartObject();
        // The version is fixed whatever cut is chosen; the cut's name goes in the decoupage field.
        w.WriteNumber("version", 5);
        w.WriteString("source", "revit");
        w.WriteString("decoupage", decoupage.Nom);
        w.WriteString("maquette", doc.Title);
        w.WriteString("chemin", doc.PathName);
        w.WriteString("revit", app.VersionNumber + " " + app.VersionBuild);
        // Local machine time, written without a time zone.
        w.WriteString("exporte_le", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        w.WriteString("unite", "m");
        w.WriteString("repere", "interne Revit");
        // Writes JSON null when the document has no active project location; otherwise it writes
        // the transform from internal to shared coordinates, with the origin in metres.
        EcrireTransformation(w, "vers_coordonnees_partagees", doc.ActiveProjectLocation?.GetTotalTransform());

        w.WriteStartArray("pieces");

        foreach (var e in instances)
        {
            try
            {
                // A fresh Soudure for each element keeps vertex indices local to each piece.
                var s = new Soudure
                {
                    Controles = decoupage.Controles?.Invoke(e),
                    Couture = decoupage.Couture,
                    Tolerance = app.VertexTolerance,
                };
                var geo = e.get_Geometry(opts);
                // Identity at the top level; Parcourir composes the transforms of nested
                // instances, so every point ends up in model coordinates.
                if (geo != null) Parcourir(geo, Transform.Identity, s);

                // Elements without geometry, or whose triangles were all degenerate, are counted
                // but not written.
                if (s.Triangles.Count == 0) { bilan.SansGeometrie++; continue; }

                // The piece is written to a buffer first, so a read that throws part-way adds nothing to the file.
                using var tampon = new MemoryStream();
                // The inner using ends before ToArray, so the writer has flushed all its bytes
                // into the buffer.
                using (var wp = new Utf8JsonWriter(tampon)) EcrirePiece(wp, doc, e, s);
                // Passing true skips validation of bytes a JSON writer has just produced.
                w.WriteRawValue(tampon.ToArray(), true);
                // Counters are added only after the raw write succeeds, so a failed piece adds
                // nothing except one error.
                bilan.Pieces++;
                bilan.Replis += s.Replis;
                bilan.Triangles += s.Triangles.Count / 3;
                bilan.PointsSoudes += s.PointsSoudes;
                bilan.PointsAPlat += s.PointsAPlat;
                bilan.AretesCoupees += s.AretesCoupees;
            }
            catch (Exception)
            {
                // Any exception, whether from geometry or from writing the piece, drops only that
                // element, and the loop moves on.
                bilan.Erreurs++;
            }
        }

        w.WriteEndArray();
        // Taken before the summary is written, so the file holds the same value as the Bilan
        // returned to the caller.
        bilan.Secondes = Math.Round(depart.Elapsed.TotalSeconds, 1);

        // Le bilan, dans le fichier.
        w.WriteStartObject("bilan");
        w.WriteNumber("pieces", bilan.Pieces);
        w.WriteNumber("triangles", bilan.Triangles);
        w.WriteNumber("sans_geometrie", bilan.SansGeometrie);
        w.WriteNumber("erreurs", bilan.Erreurs);
        w.WriteNumber("replis_sur_les_faces", bilan.Replis);
        // Welding figures are written only when the cut asks for welding. The tolerance written is
        // the application's value converted from feet to metres.
        if (decoupage.Couture)
        {
            w.WriteNumber("tolerance_couture_m", app.VertexTolerance * PiedEnMetre);
            w.WriteNumber("points_soudes", bilan.PointsSoudes);
            w.WriteNumber("points_mis_a_plat", bilan.PointsAPlat);
            w.WriteNumber("aretes_coupees", bilan.AretesCoupees);
        }
        w.WriteNumber("secondes", bilan.Secondes);
        w.WriteEndObject();

        w.WriteEndObject();
        return bilan;
    }

    /// <summary>Parcourt la géométrie, instances comprises, et en recueille les triangles.</summary>
    private static void Parcourir(GeometryElement geo, Transform t, Soudure s)
    {
        // Solids, meshes and nested instances are handled; any other geometry object, such as a
        // curve or a point, is ignored.
        foreach (var obj in geo)
        {
            switch (obj)
            {
                case Solid solide:
                    // Solids without faces or with non-positive volume are skipped.
                    if (solide.Faces.Size == 0 || solide.Volume <= 0) continue;
                    // Si la tessellation contrôlée a réussi, c'est son résultat qui fait foi.
                    if (s.Controles is not null && AjouterSolide(solide, t, s))
                        continue;
                    // Reached with Controles set only when AjouterSolide returned false, so this
                    // counts one fallback per solid.
                    if (s.Controles is not null) s.Replis++;
                    // Welding is used only when there is no controlled tessellation; a failed
                    // controlled tessellation falls back to plain face triangulation, not to
                    // Coudre.
                    if (s.Couture && s.Controles is null) Coudre(solide, t, s);
                    else
                        foreach (Face face in solide.Faces)
                        {
                            // No try here, so a face that throws turns the whole element into an
                            // error in Exporter.
                            var m = face.Triangulate();
                            if (m != null) AjouterMaillage(m, t, s);
                        }
                    break;

                case Mesh m:
                    AjouterMaillage(m, t, s);
                    break;

                case GeometryInstance inst:
                    // Transforms compose outer-first: t.Multiply(inst.Transform) maps symbol
                    // coordinates into the parent's frame and then into the model.
                    Parcourir(inst.GetSymbolGeometry(), t.Multiply(inst.Transform), s);
                    break;
            }
        }
    }

    /// <summary>Tessellation du solide selon les contrôles du découpage ; false si elle
    /// échoue ou ne donne aucun triangle.</summary>
    private static bool AjouterSolide(Solid solide, Transform t, Soudure s)
    {
        TriangulatedSolidOrShell? tess;
        // Any exception from the tessellation counts as failure, so the caller falls back.
        try { tess = SolidUtils.TessellateSolidOrShell(solide, s.Controles); }
        catch (Exception) { return false; }
        if (tess == null || tess.ShellComponentCount == 0) return false;

        // All triangles are read before any is added, so when none are found the Soudure is left
        // untouched for the fallback.
        var triangles = new List<(XYZ, XYZ, XYZ)>();
        for (var c = 0; c < tess.ShellComponentCount; c++)
        {
            var comp = tess.GetShellComponent(c);
            for (var i = 0; i < comp.TriangleCount; i++)
            {
                var tri = comp.GetTriangle(i);
                // Each vertex is moved into model coordinates before indexing, so every shell
                // shares the Soudure's frame.
                triangles.Add((t.OfPoint(comp.GetVertex(tri.VertexIndex0)),
                               t.OfPoint(comp.GetVertex(tri.VertexIndex1)),
                               t.OfPoint(comp.GetVertex(tri.VertexIndex2))));
            }
        }
        if (triangles.Count == 0) return false;

        foreach (var (a, b, c) in triangles)
        {
            var i = s.Indice(a); var j = s.Indice(b); var k = s.Indice(c);
            // A triangle whose corners collapse onto one index is dropped; true is still returned
            // even if every triangle was dropped.
            if (i != j && j != k && i != k)
            {
                s.Triangles.Add(i); s.Triangles.Add(j); s.Triangles.Add(k);
            }
        }
        return true;
    }

    /// <summary>Triangule les faces du solide, soude les points à moins de la tolérance,
    /// rabat sur leur plan les points des faces planes, puis coupe les arêtes libres aux
    /// points qui tombent dessus.</summary>
    private static void Coudre(Solid solide, Transform t, Soudure s)
    {
        // Tolérance de secours : 0,0005 pied.
        double tol = s.Tolerance > 0 ? s.Tolerance : 0.0005;

        // Welded points in feet; until the final conversion, indices into this list identify
        // points.
        var pts = new List<XYZ>();
        // Spatial hash of cubes with side tol; each cell lists the indices of the points that fell
        // into it.
        var grille = new Dictionary<(long, long, long), List<int>>();
        (long, long, long) Case(XYZ p) => ((long)Math.Floor(p.X / tol),
                                           (long)Math.Floor(p.Y / tol),
                                           (long)Math.Floor(p.Z / tol));
        // Returns the first stored point within tol of p, searching the 27 cells around p's cell.
        // A point within tol differs by at most one cell on each axis, so no candidate is missed.
        // For example, with tol 0.0005, p = (0.0012, 0, 0) falls in cell (2, 0, 0), and a stored
        // point at (0.0009, 0, 0) in cell (1, 0, 0) is found at distance 0.0003. The first match
        // wins, not the nearest.
        int Point(XYZ p)
        {
            var (gx, gy, gz) = Case(p);
            for (long dx = -1; dx <= 1; dx++)
            for (long dy = -1; dy <= 1; dy++)
            for (long dz = -1; dz <= 1; dz++)
                if (grille.TryGetValue((gx + dx, gy + dy, gz + dz), out var voisins))
                    foreach (var j in voisins)
                        if (pts[j].DistanceTo(p) <= tol)
                        {
                            // Only a real shift is counted as welded; exact repeats of a shared
                            // vertex are not.
                            if (!pts[j].IsAlmostEqualTo(p, 1e-12)) s.PointsSoudes++;
                            return j;
                        }
            // With no neighbour within tol, the point is stored in its own cell under a new index.
            pts.Add(p);
            if (!grille.TryGetValue((gx, gy, gz), out var cel)) grille[(gx, gy, gz)] = cel = new List<int>();
            cel.Add(pts.Count - 1);
            return pts.Count - 1;
        }

        // Triangles as index triples into pts, in their original winding.
        var faces = new List<int[]>();
        var facesPlanes = new List<(XYZ Origine, XYZ Normale, HashSet<int> Points)>();
        foreach (Face face in solide.Faces)
        {
            // A face that fails to triangulate is skipped on its own, unlike in the plain path of
            // Parcourir.
            Mesh? m; try { m = face.Triangulate(); } catch (Exception) { continue; }
            if (m == null) continue;

            var pointsFace = new HashSet<int>();   // points de la face
            for (int i = 0; i < m.NumTriangles; i++)
            {
                var mt = m.get_Triangle(i);
                int a = Point(t.OfPoint(mt.get_Vertex(0)));
                int b = Point(t.OfPoint(mt.get_Vertex(1)));
                int c = Point(t.OfPoint(mt.get_Vertex(2)));
                // Triangles collapsed by welding are dropped; only surviving triangles add their
                // points to the face's set.
                if (a != b && b != c && a != c) { faces.Add(new[] { a, b, c }); pointsFace.Add(a); pointsFace.Add(b); pointsFace.Add(c); }
            }
            // The plane's origin and unit normal are moved into model coordinates by the same
            // transform as the points.
            if (face is PlanarFace pf)
                facesPlanes.Add((t.OfPoint(pf.Origin), t.OfVector(pf.FaceNormal).Normalize(), pointsFace));
        }

        // Les points d'une face plane qui s'en écartent de moins de la tolérance sont
        // rabattus sur son plan.
        foreach (var (o, n, points) in facesPlanes)
            foreach (int k in points)
            {
                // Signed distance of the point from the plane, along the normal.
                double d = (pts[k] - o).DotProduct(n);
                // Points within 1e-12 of the plane are left alone. A point shared by several
                // planar faces can be moved once per face, and each move is counted. For example,
                // with normal (0, 0, 1) and d = 0.0003, the point drops by 0.0003 in z.
                if (Math.Abs(d) > 1e-12 && Math.Abs(d) <= tol) { pts[k] -= n * d; s.PointsAPlat++; }
            }

        // Les bords libres prennent les points qui tombent sur leur tracé.
        for (int passe = 0; passe < 4; passe++)
        {
            // Each undirected edge is counted under its sorted index pair; an edge used only once
            // is a free border.
            var comptage = new Dictionary<(int, int), int>();
            foreach (var tri in faces)
                for (int i = 0; i < 3; i++)
                {
                    int a = tri[i], b = tri[(i + 1) % 3];
                    var clef = a < b ? (a, b) : (b, a);
                    comptage[clef] = comptage.TryGetValue(clef, out int n) ? n + 1 : 1;
                }

            var suite = new List<int[]>();
            bool change = false;
            foreach (var tri in faces)
            {
                int[]? coupe = null;
                // At most one free edge per triangle is split in each pass; other edges wait for
                // the next pass.
                for (int i = 0; i < 3 && coupe == null; i++)
                {
                    // c is the vertex opposite edge a-b and becomes the apex of the new fan.
                    int a = tri[i], b = tri[(i + 1) % 3], c = tri[(i + 2) % 3];
                    var clef = a < b ? (a, b) : (b, a);
                    if (comptage[clef] != 1) continue;          // l'arête a un voisin : rien à couper

                    var pa = pts[a];
                    var d = pts[b] - pa;
                    double d2 = d.DotProduct(d);
                    // Edges no longer than tol are not split; squared lengths are compared.
                    if (d2 <= tol * tol) continue;              // arête trop courte

                    var dedans = new List<(double t, int k)>();
                    // Every point is tested against the edge, so a pass costs the number of
                    // triangles times the number of points.
                    for (int k = 0; k < pts.Count; k++)
                    {
                        if (k == a || k == b || k == c) continue;
                        // Projection parameter along a-b, 0 at a and 1 at b; only points strictly
                        // between the two ends are kept.
                        double tt = (pts[k] - pa).DotProduct(d) / d2;
                        if (tt <= 0 || tt >= 1) continue;       // hors de l'arête
                        // A point is kept when the foot of its projection lies within tol of it.
                        // For example, with a = (0, 0, 0), b = (1, 0, 0) and a point at (0.5,
                        // 0.0001, 0), tt is 0.5 and the distance 0.0001 is under tol 0.0005, so
                        // the point is kept.
                        if ((pa + d * tt).DistanceTo(pts[k]) <= tol) dedans.Add((tt, k));
                    }
                    if (dedans.Count == 0) continue;

                    // Sorting by tt orders the points from a to b; ties fall back to the point
                    // index.
                    dedans.Sort();
                    int amont = a;
                    // Fans from c over consecutive points, a-k1-c, then k1-k2-c and so on, keeping
                    // the a-b-c winding of the original triangle. With one point k, this gives (a,
                    // k, c) and (k, b, c).
                    foreach (var (_, k) in dedans) { suite.Add(new[] { amont, k, c }); amont = k; }
                    suite.Add(new[] { amont, b, c });
                    s.AretesCoupees++;
                    coupe = tri;
                }
                if (coupe == null) suite.Add(tri);
                else change = true;
            }

            // The next pass recounts edges on the new triangles, since splits create new edges.
            faces = suite;
            // Stops as soon as a pass splits nothing; four passes at most are run.
            if (!change) break;
        }

        foreach (var tri in faces)
        {
            // The final indexing converts the possibly flattened feet coordinates to metres.
            // Points moved onto identical coordinates now share an index, and any triangle they
            // collapse is dropped.
            int i = s.Indice(pts[tri[0]]), j = s.Indice(pts[tri[1]]), k = s.Indice(pts[tri[2]]);
            if (i != j && j != k && i != k) { s.Triangles.Add(i); s.Triangles.Add(j); s.Triangles.Add(k); }
        }
    }

    /// <summary>Ajoute les triangles d'un maillage, sans les triangles dégénérés.</summary>
    private static void AjouterMaillage(Mesh m, Transform t, Soudure s)
    {
        // Used for free meshes and for face triangulations; points are moved into model
        // coordinates before indexing.
        for (int i = 0; i < m.NumTriangles; i++)
        {
            var tri = m.get_Triangle(i);
            var v0 = t.OfPoint(tri.get_Vertex(0));
            var v1 = t.OfPoint(tri.get_Vertex(1));
            var v2 = t.OfPoint(tri.get_Vertex(2));

            int a = s.Indice(v0), b = s.Indice(v1), c = s.Indice(v2);
            if (a != b && b != c && a != c)
            {
                s.Triangles.Add(a); s.Triangles.Add(b); s.Triangles.Add(c);
            }
        }
    }

    private static void EcrirePiece(Utf8JsonWriter w, Document doc, Element e, Soudure s)
    {
        // An element without a category becomes value 0, which is not in the table, so its class,
        // IFC type and nature fall back to empty strings.
        var cat = (BuiltInCategory)(e.Category?.Id.Value ?? 0);
        Categories.TryGetValue(cat, out var categorie);

        // Null when the element has no type, or when its type is not an ElementType.
        var type = doc.GetElement(e.GetTypeId()) as ElementType;

        w.WriteStartObject();
        w.WriteString("guid", BrinovioIfcGuid.De(doc, e));
        w.WriteNumber("id", e.Id.Value);
        w.WriteString("unique_id", e.UniqueId);
        w.WriteString("categorie", cat.ToString());
        // A class set on the element or on its type takes precedence over the class the table
        // gives for the category.
        w.WriteString("classe", ClasseImposee(e, type) ?? categorie.classe ?? "");
        w.WriteString("classe_imposee", ClasseImposee(e, type) ?? "");
        w.WriteString("type_ifc", categorie.typeIfc ?? "");
        w.WriteString("nature", categorie.nature ?? "");
        EcrireClasseIfc(w, doc, e, type);
        w.WriteString("famille", type?.FamilyName ?? "");
        w.WriteString("type", type?.Name ?? "");
        w.WriteString("nom", e.Name ?? "");
        w.WriteString("systeme", Texte(e, BuiltInParameter.RBS_SYSTEM_NAME_PARAM));
        w.WriteString("dimension", Texte(e, BuiltInParameter.RBS_CALCULATED_SIZE));

        // Ports and extrusion are written before the properties, and each catches most of its own
        // failures inside.
        EcrirePorts(w, e);
        EcrireExtrusion(w, e);

        // Toutes les propriétés sont transmises.
        EcrireProprietes(w, "proprietes", e);
        // Les valeurs du type ne sont transmises qu'une fois par type.
        if (type != null && _typesEcrits != null)
            if (_typesEcrits.Add(type.Id.Value)) EcrireProprietes(w, "proprietes_type", type);

        // Vertices and triangles come last in the piece, as flat arrays of metres and of indices.
        w.WriteStartArray("sommets");
        foreach (var v in s.Sommets) w.WriteNumberValue(v);
        w.WriteEndArray();

        w.WriteStartArray("triangles");
        foreach (var v in s.Triangles) w.WriteNumberValue(v);
        w.WriteEndArray();

        w.WriteEndObject();
    }

    /// <summary>
    /// Connectors come from the MEP curve itself or from a family instance's MEP model; an
    /// exception while getting the set leaves the array empty.
    /// </summary>
    private static void EcrirePorts(Utf8JsonWriter w, Element e)
    {
        // Connecteurs de l'élément, tels que Revit les connaît ; tableau vide sans connecteur.
        ConnectorSet? connecteurs = null;
        try
        {
            if (e is MEPCurve lineaire) connecteurs = lineaire.ConnectorManager?.Connectors;
            else if (e is FamilyInstance instance) connecteurs = instance.MEPModel?.ConnectorManager?.Connectors;
        }
        catch (Exception) { connecteurs = null; }

        w.WriteStartArray("ports");
        if (connecteurs != null)
            foreach (Connector c in connecteurs)
            {
                XYZ? o, axe;
                // A connector whose origin or axis cannot be read is left out instead of failing
                // the piece.
                try
                {
                    o = c.Origin;
                    axe = c.CoordinateSystem?.BasisZ;
                }
                catch (Exception) { continue; }
                if (o is null || axe is null) continue;
                w.WriteStartObject();
                // The origin is in metres; the axis is a direction and stays unscaled.
                EcrireVecteur(w, "origine", o, PiedEnMetre);
                EcrireVecteur(w, "direction", axe, 1.0);
                // A failed read passes null to WriteString.
                w.WriteString("type", Essayer(() => c.ConnectorType.ToString()));
                w.WriteString("domaine", Essayer(() => c.Domain.ToString()));
                w.WriteString("forme", Essayer(() => c.Shape.ToString()));
                // A failed read gives false, the same as an unconnected port.
                w.WriteBoolean("relie", Essayer(() => c.IsConnected));
                w.WriteEndObject();
            }
        w.WriteEndArray();
    }

    /// <summary>Profil et course des conduits et canalisations rectilignes.</summary>
    private static void EcrireExtrusion(Utf8JsonWriter w, Element e)
    {
        // Seuls les conduits et les canalisations.
        if (e is not Duct && e is not Pipe) return;

        // Each failure below ends in an extrusion_refus string instead of an extrusion object, so
        // the key present tells the reader which case applied.
        try
        {
            // Seul le rectiligne est analysé.
            if (e.Location is not LocationCurve lc || lc.Curve is not Line ligne)
            { w.WriteString("extrusion_refus", "axe non rectiligne"); return; }

            // Nested instances are not searched; only top-level solids count.
            var opts = new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false, IncludeNonVisibleObjects = false };

            // Un seul solide plein est attendu ; sinon, pas d'analyse.
            Solid? principal = null;
            int nbPleins = 0;
            var geo = e.get_Geometry(opts);
            if (geo != null)
                foreach (var o in geo)
                    if (o is Solid s && s.Faces.Size > 0 && s.Volume > 0)
                    { principal = s; nbPleins++; }
            // Exactly one non-empty solid is needed. With several, principal would hold only the
            // last one found, so that case is refused.
            if (nbPleins != 1)
            { w.WriteString("extrusion_refus", $"{nbPleins} solides"); return; }

            // Line.Direction is a unit vector, so dot products with it below give distances along
            // the axis in feet.
            var direction = ligne.Direction;
            var depart = ligne.GetEndPoint(0);

            // Les couvercles : les faces planes dont la normale est celle de l'axe.
            var couvercles = new List<(int indice, PlanarFace face)>();
            // idx counts every face of the solid, so indice is the face's position in
            // principal.Faces, not in the cap list.
            int idx = 0;
            foreach (Face f in principal!.Faces)
            {
                // Caps are planar faces whose normal is parallel or antiparallel to the axis,
                // within 1e-9.
                if (f is PlanarFace pf && Math.Abs(Math.Abs(pf.FaceNormal.DotProduct(direction)) - 1.0) < 1e-9)
                    couvercles.Add((idx, pf));
                idx++;
            }

            ExtrusionAnalyzer? a = null;
            IList<CurveLoop>? base_ = null;
            string? refus = null;
            try
            {
                // The analyzer's base plane passes through the start of the axis, perpendicular to
                // it.
                var plan = Plane.CreateByNormalAndOrigin(direction, depart);
                a = ExtrusionAnalyzer.Create(principal, plan, direction);
                base_ = a.GetExtrusionBase().GetEdgesAsCurveLoops();
                // A base without loops is refused like an analyzer exception, so the base plane
                // read below always exists when refus is null.
                if (base_ == null || base_.Count == 0)
                    refus = "base sans contour";
            }
            catch (Exception ex) { refus = ex.GetType().Name + " : " + ex.Message; }

            // Composé en mémoire, puis écrit tel quel dans la pièce.
            byte[] json;
            // Buffered, so an exception while writing caps or curves reaches the outer catch
            // without leaving half an object in the piece.
            using (var ms = new MemoryStream())
            {
                using (var we = new Utf8JsonWriter(ms))
                {
                    we.WriteStartObject();
                    EcrireVecteur(we, "direction", direction, 1.0);
                    EcrireVecteur(we, "depart_axe", depart, PiedEnMetre);
                    EcrireVecteur(we, "fin_axe", ligne.GetEndPoint(1), PiedEnMetre);
                    we.WriteNumber("longueur_axe", ligne.Length * PiedEnMetre);
                    if (refus == null)
                    {
                        var plan0 = base_![0].GetPlane();
                        we.WriteStartObject("plan");
                        EcrireVecteur(we, "origine", plan0.Origin, PiedEnMetre);
                        EcrireVecteur(we, "x", plan0.XVec, 1.0);
                        EcrireVecteur(we, "y", plan0.YVec, 1.0);
                        EcrireVecteur(we, "z", plan0.Normal, 1.0);
                        we.WriteEndObject();
                        // Start and end parameters of the extrusion, scaled from feet to metres.
                        we.WriteNumber("debut", a!.StartParameter * PiedEnMetre);
                        we.WriteNumber("fin", a.EndParameter * PiedEnMetre);
                        // Signed position of the base plane along the axis, measured from the
                        // start point. For example, with direction (1, 0, 0), start (0, 0, 0) and
                        // base origin (2, 0.1, 0) in feet, this gives 2 × 0.3048 = 0.6096 m.
                        we.WriteNumber("parametre_du_plan", direction.DotProduct(plan0.Origin - depart) * PiedEnMetre);
                        we.WriteStartArray("boucles");
                        foreach (var boucle in base_!)
                        {
                            we.WriteStartArray();
                            foreach (var c in boucle) EcrireCourbe(we, c);
                            we.WriteEndArray();
                        }
                        we.WriteEndArray();
                    }
                    else we.WriteString("analyse_refus", refus);

                    // Les faces de bout, avec leur position sur l'axe.
                    we.WriteStartArray("faces_bout");
                    foreach (var (indice, pf) in couvercles)
                    {
                        we.WriteStartObject();
                        we.WriteNumber("indice", indice);
                        EcrireVecteur(we, "origine", pf.Origin, PiedEnMetre);
                        EcrireVecteur(we, "x", pf.XVector, 1.0);
                        EcrireVecteur(we, "y", pf.YVector, 1.0);
                        EcrireVecteur(we, "normale", pf.FaceNormal, 1.0);
                        // Area in square feet, scaled twice to square metres.
                        we.WriteNumber("aire", pf.Area * PiedEnMetre * PiedEnMetre);
                        // Same measure as parametre_du_plan, taken at the cap's origin.
                        we.WriteNumber("position_sur_axe", direction.DotProduct(pf.Origin - depart) * PiedEnMetre);
                        we.WriteStartArray("boucles");
                        foreach (EdgeArray boucle in pf.EdgeLoops)
                        {
                            we.WriteStartArray();
                            foreach (Edge arete in boucle)
                                EcrireCourbe(we, arete.AsCurveFollowingFace(pf));
                            we.WriteEndArray();
                        }
                        we.WriteEndArray();
                        we.WriteEndObject();
                    }
                    we.WriteEndArray();
                    we.WriteEndObject();
                }
                json = ms.ToArray();
            }
            w.WritePropertyName("extrusion");
            // true skips validation of bytes this method has just written.
            w.WriteRawValue(json, true);
        }
        catch (Exception ex)
        {
            // Uses the same key as the earlier refusals, here holding the exception's type and
            // message.
            w.WriteString("extrusion_refus", ex.GetType().Name + " : " + ex.Message);
        }
    }

    /// <summary>Une courbe de Revit, en mètres : ses extrémités et, pour un arc, son centre,
    /// son rayon et son repère.</summary>
    private static void EcrireCourbe(Utf8JsonWriter w, Curve c)
    {
        // Endpoints are in metres; the arc's frame vectors are unit directions and stay unscaled.
        w.WriteStartObject();
        EcrireVecteur(w, "p0", c.GetEndPoint(0), PiedEnMetre);
        EcrireVecteur(w, "p1", c.GetEndPoint(1), PiedEnMetre);
        if (c is Arc arc)
        {
            w.WriteString("type", "arc");
            EcrireVecteur(w, "centre", arc.Center, PiedEnMetre);
            w.WriteNumber("rayon", arc.Radius * PiedEnMetre);
            EcrireVecteur(w, "x", arc.XDirection, 1.0);
            EcrireVecteur(w, "y", arc.YDirection, 1.0);
            EcrireVecteur(w, "normale", arc.Normal, 1.0);
        }
        else if (c is Line) w.WriteString("type", "ligne");
        else w.WriteString("type", c.GetType().Name);
        w.WriteEndObject();
    }

    /// <summary>Lit une valeur sans laisser une exception faire tomber toute l'inscription
    /// d'un élément : en cas d'échec, la valeur par défaut.</summary>
    private static T? Essayer<T>(Func<T?> f, T? defaut = default)
    {
        // Any exception is swallowed, so the caller cannot tell a failed read from a value equal
        // to defaut.
        try { return f(); } catch (Exception) { return defaut; }
    }

    /// <summary>Classe IFC saisie sur l'élément et sur son type, et celle de la table IFC.</summary>
    private static void EcrireClasseIfc(Utf8JsonWriter w, Document doc, Element e, ElementType? type)
    {
        // Raw text of the four IFC override parameters; empty when a parameter is absent.
        w.WriteString("ifc_instance_as", Texte(e, BuiltInParameter.IFC_EXPORT_ELEMENT_AS));
        w.WriteString("ifc_instance_predefini", Texte(e, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE));
        w.WriteString("ifc_type_as", type == null ? "" : Texte(type, BuiltInParameter.IFC_EXPORT_ELEMENT_TYPE_AS));
        w.WriteString("ifc_type_predefini", type == null ? "" : Texte(type, BuiltInParameter.IFC_EXPORT_PREDEFINEDTYPE_TYPE));

        // La classe prévue par la table IFC de la catégorie.
        var table = TableIfc(doc, e.Category);
        // No ifc_table object is written when the lookup fails or runs outside an export.
        if (table is not null)
        {
            w.WriteStartObject("ifc_table");
            w.WriteString("entite", table.Value.entite ?? "");
            w.WriteString("predefini", table.Value.predefini ?? "");
            w.WriteBoolean("exporte", table.Value.exporte);
            w.WriteBoolean("defaut", table.Value.defaut);
            w.WriteEndObject();
        }
    }

    /// <summary>
    /// Per-thread cache of IFC mappings keyed by category id. Exporter creates it; while it is
    /// null, TableIfc returns null.
    /// </summary>
    [ThreadStatic] private static Dictionary<long, (string? entite, string? predefini, bool exporte, bool defaut)>? _tableIfc;

    /// <summary>
    /// Looks up a category's mapping in the active IFC category template, or in the in-session one
    /// when none is active, and caches it by category id. Failures return null and are not cached,
    /// so the next element of that category retries.
    /// </summary>
    private static (string? entite, string? predefini, bool exporte, bool defaut)? TableIfc(Document doc, Category? cat)
    {
        if (cat is null || _tableIfc is null) return null;   // le cache n'appartient qu'à l'export des objets
        // Cached entries include default mappings already resolved through the parent.
        if (_tableIfc.TryGetValue(cat.Id.Value, out var deja)) return deja;
        (string? entite, string? predefini, bool exporte, bool defaut)? v = null;
        try
        {
            var modele = IFCCategoryTemplate.GetActiveTemplate(doc) ?? IFCCategoryTemplate.GetOrCreateInSessionTemplate(doc);
            var info = modele?.GetMappingInfoById(doc, cat.Id, CustomSubCategoryId.INVALID_SUBCATEGORY);
            if (info is not null)
            {
                // A subcategory left on its default mapping takes its parent category's resolved
                // mapping; its own mapping, flagged as default, is used only when the parent gives
                // nothing.
                if (info.IsDefault() && cat.Parent is not null) {
                    // The result is cached under the subcategory id, and the recursive call caches
                    // the parent as well.
                    v = _tableIfc[cat.Id.Value] = TableIfc(doc, cat.Parent) ?? (info.IFCEntityName, info.IFCPredefinedType, info.IFCExportFlag, true);
                    return v;
                }
                v = (info.IFCEntityName, info.IFCPredefinedType, info.IFCExportFlag, info.IsDefault());
            }
        }
        catch (Exception) { v = null; }
        if (v.HasValue) _tableIfc[cat.Id.Value] = v.Value;
        return v;
    }

    /// <summary>
    /// Chaque propriété : [groupe, nom, valeur, grandeur physique].
    /// Les textes et les entiers passent tels quels, les Oui/Non en booléen ;
    /// les valeurs de longueur, surface, volume, débit, vitesse, pression, angle,
    /// puissance, température sont converties en unité standard (SI) avec la grandeur
    /// physique en quatrième élément. Les autres nombres et les références
    /// passent en texte, tels que Revit les affiche.
    /// </summary>
    private static void EcrireProprietes(Utf8JsonWriter w, string cle, Element e)
    {
        // Each parameter is wrapped on its own, so an unreadable value drops only that entry.
        w.WriteStartArray(cle);
        foreach (Parameter p in e.Parameters)
        {
            try
            {
                // Parameters without a value or a definition are skipped.
                if (p is null || !p.HasValue || p.Definition == null) continue;
                var nom = p.Definition.Name;
                if (string.IsNullOrEmpty(nom)) continue;
                string groupe = "";
                // A missing group label leaves the group empty.
                try { groupe = LabelUtils.GetLabelForGroup(p.Definition.GetGroupTypeId()); }
                catch (Exception) { /* paramètre sans groupe */ }

                switch (p.StorageType)
                {
                    case StorageType.String:
                        var s = p.AsString();
                        // Empty strings are left out.
                        if (string.IsNullOrEmpty(s)) continue;
                        Ligne(w, groupe, nom, () => w.WriteStringValue(s), "");
                        break;
                    case StorageType.Integer:
                        int n = p.AsInteger();
                        var spec = Essayer(() => p.Definition.GetDataType());
                        // Yes/No parameters are stored as integers; any non-zero value is written
                        // as true.
                        if (spec != null && spec == SpecTypeId.Boolean.YesNo)
                            Ligne(w, groupe, nom, () => w.WriteBooleanValue(n != 0), "");
                        else
                            Ligne(w, groupe, nom, () => w.WriteNumberValue(n), "");
                        break;
                    case StorageType.Double:
                        // Grandeur physique connue : valeur convertie depuis les unités
                        // internes ; sinon, le texte affiché par Revit.
                        double d = p.AsDouble();
                        // An unknown spec, or a failed read of the data type, gives a null unit.
                        var (unite, qte) = UniteSi(Essayer(() => p.Definition.GetDataType()));
                        if (unite != null)
                        {
                            // For example, a length stored as 10 internal feet is written as 3.048
                            // with the quantity longueur.
                            double si = UnitUtils.ConvertFromInternalUnits(d, unite);
                            // NaN and infinities are dropped, since Utf8JsonWriter does not accept
                            // non-finite numbers.
                            if (double.IsFinite(si)) Ligne(w, groupe, nom, () => w.WriteNumberValue(si), qte);
                        }
                        else
                        {
                            var affiche = p.AsValueString();
                            if (!string.IsNullOrEmpty(affiche))
                                Ligne(w, groupe, nom, () => w.WriteStringValue(affiche), "");
                        }
                        break;
                    case StorageType.ElementId:
                        // Element references are written as Revit's display text, not as numeric
                        // ids.
                        var texte = p.AsValueString();
                        if (!string.IsNullOrEmpty(texte))
                            Ligne(w, groupe, nom, () => w.WriteStringValue(texte), "");
                        break;
                }
            }
            catch (Exception) { continue; }
        }
        w.WriteEndArray();
    }

    /// <summary>
    /// Writes one four-element array. The value is passed as a callback, so each storage type
    /// writes its own JSON kind in the third slot.
    /// </summary>
    private static void Ligne(Utf8JsonWriter w, string groupe, string nom, Action valeur, string grandeur)
    {
        w.WriteStartArray();
        w.WriteStringValue(groupe);
        w.WriteStringValue(nom);
        valeur();
        w.WriteStringValue(grandeur);
        w.WriteEndArray();
    }

    /// <summary>Unité standard (SI) et libellé de grandeur physique pour une grandeur
    /// courante ; sinon null.</summary>
    private static (ForgeTypeId? unite, string libelle) UniteSi(ForgeTypeId? spec)
    {
        // A null spec, such as one from a failed GetDataType, maps to no unit.
        if (spec == null) return (null, "");
        if (spec == SpecTypeId.AirFlow || spec == SpecTypeId.Flow)
            return (UnitTypeId.CubicMetersPerSecond, "debit");
        if (spec == SpecTypeId.Length || spec == SpecTypeId.DuctSize || spec == SpecTypeId.PipeSize
            || spec == SpecTypeId.DuctInsulationThickness || spec == SpecTypeId.DuctLiningThickness
            || spec == SpecTypeId.PipeInsulationThickness)
            return (UnitTypeId.Meters, "longueur");
        if (spec == SpecTypeId.Area || spec == SpecTypeId.CrossSection)
            return (UnitTypeId.SquareMeters, "surface");
        if (spec == SpecTypeId.Volume) return (UnitTypeId.CubicMeters, "volume");
        if (spec == SpecTypeId.HvacVelocity || spec == SpecTypeId.PipingVelocity)
            return (UnitTypeId.MetersPerSecond, "vitesse");
        if (spec == SpecTypeId.HvacPressure || spec == SpecTypeId.PipingPressure)
            return (UnitTypeId.Pascals, "pression");
        if (spec == SpecTypeId.Angle) return (UnitTypeId.Radians, "angle");
        if (spec == SpecTypeId.HvacPower) return (UnitTypeId.Watts, "puissance");
        // Temperatures convert to kelvin.
        if (spec == SpecTypeId.HvacTemperature || spec == SpecTypeId.PipingTemperature)
            return (UnitTypeId.Kelvin, "temperature");
        // Every other spec has no SI conversion here, so the caller writes Revit's display text.
        return (null, "");
    }

    /// <summary>Classe IFC saisie sur l'élément, à défaut sur son type, sans le type
    /// prédéfini qui suit le point.</summary>
    private static string? ClasseImposee(Element e, ElementType? type)
    {
        // The element is tried before its type, and the first non-blank value wins.
        foreach (var source in new Element?[] { e, type })
        {
            if (source is null) continue;
            var v = source.get_Parameter(BuiltInParameter.IFC_EXPORT_ELEMENT_AS)?.AsString();
            if (string.IsNullOrWhiteSpace(v)) continue;
            v = v.Trim();
            int i = v.IndexOf('.');
            // Keeps the text before the first dot: "IfcPipeSegment.RIGIDSEGMENT" gives
            // "IfcPipeSegment". A leading dot, at index 0, keeps the whole trimmed string.
            return i > 0 ? v[..i] : v;
        }
        return null;
    }

    /// <summary>
    /// Falls back to display text when the parameter is not stored as text, and to an empty string
    /// when the parameter is missing.
    /// </summary>
    private static string Texte(Element e, BuiltInParameter bip)
    {
        var p = e.get_Parameter(bip);
        return p == null ? "" : (p.AsString() ?? p.AsValueString() ?? "");
    }

    /// <summary>
    /// A null transform becomes JSON null under the same key; the origin is converted to metres and
    /// the basis vectors are written unscaled.
    /// </summary>
    private static void EcrireTransformation(Utf8JsonWriter w, string nom, Transform? t)
    {
        if (t is null) { w.WriteNull(nom); return; }
        w.WriteStartObject(nom);
        w.WriteString("unite", "m");
        EcrireVecteur(w, "origine", t.Origin, PiedEnMetre);
        EcrireVecteur(w, "x", t.BasisX, 1);
        EcrireVecteur(w, "y", t.BasisY, 1);
        EcrireVecteur(w, "z", t.BasisZ, 1);
        w.WriteEndObject();
    }

    /// <summary>
    /// echelle is PiedEnMetre for positions and 1 for directions.
    /// </summary>
    private static void EcrireVecteur(Utf8JsonWriter w, string nom, XYZ v, double echelle)
    {
        w.WriteStartArray(nom);
        w.WriteNumberValue(v.X * echelle);
        w.WriteNumberValue(v.Y * echelle);
        w.WriteNumberValue(v.Z * echelle);
        w.WriteEndArray();
    }
}
