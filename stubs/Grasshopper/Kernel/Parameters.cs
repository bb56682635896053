// Stands in for Grasshopper: the primitive params, one per kind of goo.
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Parameters;

public class Param_String : GH_PersistentParam<GH_String>
{
    public Param_String() : base("Text", "Txt", "Holds text", "Params", "Primitive", GH_ParamAccess.item) { }
    public override Guid ComponentGuid => new("c4840b54-b9c4-4b87-ac0d-314c9b1b2fad");
}

public class Param_Integer : GH_PersistentParam<GH_Integer>
{
    public Param_Integer() : base("Integer", "Int", "Holds integers", "Params", "Primitive", GH_ParamAccess.item) { }
    public override Guid ComponentGuid => new("0c987b72-9300-45ad-860c-a1f98c9d212f");
}

public class Param_Number : GH_PersistentParam<GH_Number>
{
    public Param_Number() : base("Number", "Num", "Holds numbers", "Params", "Primitive", GH_ParamAccess.item) { }
    public override Guid ComponentGuid => new("b1ceda38-56d4-42e2-9514-bd20e8e0442b");
}

public class Param_Boolean : GH_PersistentParam<GH_Boolean>
{
    public Param_Boolean() : base("Boolean", "Bool", "Holds yes/no values", "Params", "Primitive", GH_ParamAccess.item) { }
    public override Guid ComponentGuid => new("bec68266-f7fa-448f-8a50-a524815ebf7d");
}

public class Param_GenericObject : GH_PersistentParam<IGH_Goo>
{
    public Param_GenericObject() : base("Data", "Data", "Holds values of any kind", "Params", "Primitive", GH_ParamAccess.item) { }
    public override Guid ComponentGuid => new("406e11b0-bd62-48f8-ae85-0c19df28ca4c");
}

/// <summary>
/// Derives straight from GH_PersistentParam in this stub, as Param_Geometry below does too, unlike
/// Grasshopper, where both are persistent geometry params with viewport preview and baking.
/// </summary>
public class Param_Curve : GH_PersistentParam<GH_Curve>
{
    public Param_Curve() : base("Curve", "Crv", "Holds curves", "Params", "Geometry", GH_ParamAccess.item) { }
    public override Guid ComponentGuid => new("3265937e-109d-4cf4-a900-f450761030ed");
}

public class Param_Geometry : GH_PersistentParam<IGH_GeometricGoo>
{
    public Param_Geometry() : base("Geometry", "Geo", "Holds geometry of any kind", "Params", "Geometry", GH_ParamAccess.item) { }
    public override Guid ComponentGuid => new("da1d9e02-daec-4b35-ba6c-25c7cbcb82d2");
}

public class Param_Colour : GH_PersistentParam<GH_Colour>
{
    public Param_Colour() : base("Colour", "Col", "Holds colours", "Params", "Primitive", GH_ParamAccess.item) { }
    public override Guid ComponentGuid => new("b3514cf4-3c80-44a5-8e98-f11ef4792c2d");
}

public class Param_Plane : GH_PersistentParam<GH_Plane>
{
    public Param_Plane() : base("Plane", "Pln", "Holds planes", "Params", "Geometry", GH_ParamAccess.item) { }
    public override Guid ComponentGuid => new("2a7b18f0-cc17-4c6e-adc7-c87c018acee8");
}

public class Param_Time : GH_PersistentParam<GH_Time>
{
    public Param_Time() : base("Time", "Time", "Holds dates and times", "Params", "Primitive", GH_ParamAccess.item) { }
    public override Guid ComponentGuid => new("f4bf46f1-361b-4eb8-ae5d-49ca72c109d7");
}

public class Param_Guid : GH_PersistentParam<GH_Guid>
{
    public Param_Guid() : base("Guid", "ID", "Holds ids", "Params", "Primitive", GH_ParamAccess.item) { }
    public override Guid ComponentGuid => new("dc036a9c-e76a-4ba2-944e-a2a9dee39474");
}
