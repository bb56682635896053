// Stands in for Grasshopper: the built-in components the project's examples place by id -
// Construct Point, Box 2Pt and Create Set - with points as goo and params.
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public class GH_Point : GH_Goo<Point3d>, IGH_GeometricGoo
    {
        public GH_Point() { }
        public GH_Point(Point3d point) : base(point) { }
        public override bool IsValid => m_value.IsValid;
        public override string TypeName => "Point";
        public override string TypeDescription => "A point in space";
        public override IGH_Goo Duplicate() => new GH_Point(m_value);
        public override string ToString() => $"{{{m_value.X:0.###}, {m_value.Y:0.###}, {m_value.Z:0.###}}}";
        public override bool CastFrom(object source)
        {
            if (GooCast.Unwrap(source) is not Point3d point) return false;
            m_value = point;
            return true;
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Point : GH_PersistentParam<GH_Point>
    {
        public Param_Point() : base("Point", "Pt", "Holds points", "Params", "Geometry", GH_ParamAccess.item) { }
        public override Guid ComponentGuid => new("334b0aec-a05d-4c5b-8a0c-47e717387099");
    }
}

namespace Grasshopper.Kernel.Components
{
    /// <summary>A point from its three coordinates.</summary>
    public class Component_ConstructPoint : GH_Component
    {
        public Component_ConstructPoint() : base("Construct Point", "Pt", "Makes a point of three numbers.", "Vector", "Point") { }

        public override Guid ComponentGuid => new("3581f42a-9592-4549-bd6b-1c0fc39d067b");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("X coordinate", "X", "Along X", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Y coordinate", "Y", "Along Y", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Z coordinate", "Z", "Along Z", GH_ParamAccess.item, 0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager) =>
            pManager.AddParameter(new Param_Point(), "Point", "Pt", "The point made", GH_ParamAccess.item);

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double x = 0, y = 0, z = 0;
            DA.GetData(0, ref x);
            DA.GetData(1, ref y);
            DA.GetData(2, ref z);
            DA.SetData(0, new GH_Point(new Point3d(x, y, z)));
        }
    }

    /// <summary>A box between two corners, aligned to a plane.</summary>
    public class Component_Box2Pt : GH_Component
    {
        public Component_Box2Pt() : base("Box 2Pt", "Box", "Makes the box that two points span.", "Surface", "Primitive") { }

        public override Guid ComponentGuid => new("2a43ef96-8f87-4892-8b94-237a47e8d3cf");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_Point(), "Point A", "A", "One corner", GH_ParamAccess.item);
            pManager.AddParameter(new Param_Point(), "Point B", "B", "The opposite corner", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane", "P", "The plane the box lies in", GH_ParamAccess.item, Plane.WorldXY);
            ((Param_Point)pManager[0]).SetPersistentData(new Point3d(0, 0, 0));
            ((Param_Point)pManager[1]).SetPersistentData(new Point3d(1, 1, 1));
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager) =>
            pManager.AddParameter(new Param_Geometry(), "Box", "B", "The box made", GH_ParamAccess.item);

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Point3d a = Point3d.Origin, b = Point3d.Origin;
            var plane = Plane.WorldXY;
            DA.GetData(0, ref a);
            DA.GetData(1, ref b);
            DA.GetData(2, ref plane);
            // The corners in the plane's own coordinates, boxed there, then taken back to the plane.
            Point3d Local(Point3d p) => new(Vector3d.Multiply(p - plane.Origin, plane.XAxis),
                Vector3d.Multiply(p - plane.Origin, plane.YAxis), Vector3d.Multiply(p - plane.Origin, plane.ZAxis));
            if (Brep.CreateFromBox(new BoundingBox([Local(a), Local(b)])) is not { } box)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The two corners make no box.");
                return;
            }
            box.Transform(Transform.PlaneToPlane(Plane.WorldXY, plane));
            DA.SetData(0, box);
        }
    }

    /// <summary>The distinct items of a list, in their first order, and where each item of the list stands in them.</summary>
    public class Component_CreateSet : GH_Component
    {
        public Component_CreateSet() : base("Create Set", "CSet", "Keeps each value of a list once, in the order first seen.", "Sets", "Sets") { }

        public override Guid ComponentGuid => new("98c3c63a-e78a-43ea-a111-514fcf312c95");

        protected override void RegisterInputParams(GH_InputParamManager pManager) =>
            pManager.AddGenericParameter("List", "L", "The values to thin out", GH_ParamAccess.list);

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Set", "S", "Each value once", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Map", "M", "For each value of L, where it stands in S", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var list = new List<IGH_Goo>();
            if (!DA.GetDataList(0, list)) return;
            // Items are the same when the values they carry are equal.
            var set = new List<IGH_Goo>();
            var map = new List<int>();
            foreach (var item in list.Where(i => i != null))
            {
                var at = set.FindIndex(s => Equals(s.ScriptVariable(), item.ScriptVariable()));
                if (at < 0) set.Add(item);
                map.Add(at < 0 ? set.Count - 1 : at);
            }
            DA.SetDataList(0, set);
            DA.SetDataList(1, map);
        }
    }
}
