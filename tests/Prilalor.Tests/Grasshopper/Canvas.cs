using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.StandIn;
using Xunit;

namespace Prilalor.Tests.Grasshopper;

/// <summary>
/// A Grasshopper canvas with the plug-in loaded over an active Rhino model (a 10-unit box): components placed,
/// wired, set, clicked and dragged the way the canvas does it. The test's thread is Rhino's UI thread, so the work
/// the components hand to it runs while the test waits.
/// </summary>
internal sealed class Canvas : IDisposable
{
    public readonly GH_Canvas View = new();
    public readonly RhinoDoc Model;

    public Canvas(bool valueListsOnAdd = false)
    {
        Host.Attach(null);
        TypedInput.UseConsole = false;
        if (!Instances.ComponentServer.Libraries.Any(l => l.Name == "prilalor"))
            Assert.NotNull(Instances.ComponentServer.LoadLibrary(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Prilalor.Grasshopper.gha")));
        Instances.Settings.SetValue("prilalor.ValueListsOnAdd", valueListsOnAdd);
        Model = global::Prilalor.Tests.Capture.Model.WithBox();
        View.Document = Instances.DocumentServer.AddNewDocument();
    }

    public GH_Document Doc => View.Document!;

    /// <summary>Drops "prilalor <paramref name="name"/>" from the tabs right of what is there.</summary>
    public IGH_Component Place(string name)
    {
        var proxy = Instances.ComponentServer.ObjectProxies.First(p => p.Desc.Name == "prilalor " + name && typeof(IGH_Component).IsAssignableFrom(p.Type));
        var right = Doc.Objects.Select(o => o.Attributes.Bounds.Right).DefaultIfEmpty(0).Max();
        return (IGH_Component)View.InstantiateNewObject(proxy.Guid, new PointF(right + 240, 40), true)!;
    }

    public static IGH_Param In(IGH_Component c, string name) => c.Params.Input.First(p => p.Name == name);

    public void Wire(IGH_Component from, string output, IGH_Component to, string input)
    {
        In(to, input).AddSource(from.Params.Output.First(p => p.Name == output));
        Doc.NewSolution(false);
    }

    /// <summary>Types values into an input, as its Set menu does.</summary>
    public static void Set(IGH_Component c, string input, params object[] values)
    {
        var param = In(c, input);
        Assert.True((bool)param.GetType().GetMethod("SetPersistentData", [typeof(object[])])!.Invoke(param, [values])!);
        param.ExpireSolution(true);
    }

    public static List<string> Out(IGH_Component c, string output) =>
        c.Params.Output.First(p => p.Name == output).VolatileData.AllData(false).Select(g => g?.ToString() ?? "").ToList();

    /// <summary>The file of the first picture an output holds (a prilalor image or result, as text).</summary>
    public static string Path(IGH_Component c, string output)
    {
        GH_String? text = null;
        Assert.True(c.Params.Output.First(p => p.Name == output).VolatileData.AllData(false).First().CastTo(ref text));
        return text!.Value;
    }

    public static string Status(IGH_Component c) => Out(c, "Status").FirstOrDefault() ?? "";

    /// <summary>The object's runtime messages, errors first.</summary>
    public static List<string> Messages(IGH_DocumentObject obj) =>
        new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark, GH_RuntimeMessageLevel.Blank }
            .SelectMany(((IGH_ActiveObject)obj).RuntimeMessages).ToList();

    /// <summary>The labels of the buttons the object draws.</summary>
    public List<string> Buttons(IGH_DocumentObject obj)
    {
        View.Refresh();
        return View.CapsulesOf(obj).Select(c => c.Text).OfType<string>().ToList();
    }

    /// <summary>A left click on the button whose label starts with <paramref name="label"/>.</summary>
    public void Click(IGH_DocumentObject obj, string label)
    {
        View.Refresh();
        var box = View.CapsulesOf(obj).First(c => c.Text?.StartsWith(label, StringComparison.OrdinalIgnoreCase) == true).Box;
        var at = new PointF(box.X + box.Width / 2, box.Y + box.Height / 2);
        View.MouseDown(at);
        View.MouseUp(at);
    }

    /// <summary>Drags the left button across the object, between two points given as fractions of its box.</summary>
    public void Drag(IGH_DocumentObject obj, PointF from, PointF to)
    {
        View.Refresh();
        var box = obj.Attributes.Bounds;
        PointF At(PointF f) => new(box.X + f.X * box.Width, box.Y + f.Y * box.Height);
        View.MouseDown(At(from));
        View.MouseMove(At(new PointF((from.X + to.X) / 2, (from.Y + to.Y) / 2)), MouseButtons.Left);
        View.MouseUp(At(to));
    }

    /// <summary>Clicks the object's menu item that starts with <paramref name="item"/>.</summary>
    public static void Menu(IGH_DocumentObject obj, string item)
    {
        using var menu = new ContextMenuStrip();
        obj.AppendMenuItems(menu);
        var chosen = menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(item, StringComparison.Ordinal));
        Assert.True(chosen.Enabled, chosen.Text + " is disabled.");
        chosen.PerformClick();
    }

    /// <summary>What the stand-in browser was asked to open so far.</summary>
    public static string[] Opened() => Environment.GetEnvironmentVariable("PRILALOR_STANDIN_OPENED") is { } file && File.Exists(file)
        ? File.ReadAllLines(file) : [];

    /// <summary>What the object keeps when the definition is saved, under <paramref name="key"/>.</summary>
    public static double Saved(IGH_DocumentObject obj, string key)
    {
        var chunk = (GH_Chunk)new GH_Archive().CreateTopLevelNode("Object");
        obj.Write(chunk);
        return chunk.GetDouble(key);
    }

    /// <summary>Lets Rhino idle, running posted work and scheduled solutions, until <paramref name="done"/> holds.</summary>
    public void Until(Func<bool> done, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "The canvas did not get there in time.");
            Idle(20);
        }
    }

    public void Idle(int milliseconds)
    {
        Host.Pump();
        Doc.RunScheduled();
        Thread.Sleep(milliseconds);
    }

    public void Dispose()
    {
        foreach (var obj in Doc.Objects.ToList()) Doc.RemoveObject(obj, false);
        Instances.DocumentServer.RemoveDocument(Doc);
    }
}
