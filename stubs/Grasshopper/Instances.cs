// Stands in for Grasshopper: the application-wide servers (documents, components, settings) and
// the canvas that is showing.
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper;

public static class Instances
{
    public static GH_Canvas? ActiveCanvas { get; set; }
    public static GH_DocumentServer DocumentServer { get; } = new();
    public static GH_ComponentServer ComponentServer { get; } = new();
    public static GH_SettingsServer Settings { get; } = new("grasshopper_kernel");
}
