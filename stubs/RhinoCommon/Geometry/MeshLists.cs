// Stands in for RhinoCommon: a mesh's vertex and face lists (Rhino.Geometry.Collections).
namespace Rhino.Geometry.Collections;

public class MeshVertexList : List<Point3d>
{
    public new int Add(Point3d vertex)
    {
        base.Add(vertex);
        return Count - 1;
    }

    public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));
}

public class MeshFaceList : List<MeshFace>
{
    public int AddFace(MeshFace face)
    {
        Add(face);
        return Count - 1;
    }

    public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));

    public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => AddFace(new MeshFace(vertex1, vertex2, vertex3, vertex4));
}
