using Grasshopper;
using Grasshopper.Kernel;
using Prilalor.Core;
using Prilalor.Grasshopper.Components;
using Prilalor.Grasshopper.Display;
using Rhino;

namespace Prilalor.Grasshopper.Components;

/// <summary>Runs when the plugin loads.</summary>
public sealed class PrilalorLoad : GH_AssemblyPriority
{
    public override GH_LoadingInstruction PriorityLoad()
    {
        // Start guards itself, so a second load does not hook documents twice.
        AutoInputLists.Start();
        // The panel reaches the example inserter through this hook rather than knowing about it
        // directly.
        PanelBridge.InsertExample = PanelExamples.Insert;
        return GH_LoadingInstruction.Proceed;
    }
}

/// <summary>
/// Gives an input whose component was added from the canvas a value list right away, so those
/// inputs read as dropdowns before any setting on the component has been touched. Components added
/// from code or from a file being opened stay bare, so nothing is instantiated that the user did not add.
/// </summary>
internal static class AutoInputLists
{
    /// <summary>Settings key; on by default.</summary>
    private const string SettingKey = "prilalor.ValueListsOnAdd";

    private const string InstantiateMethod = "InstantiateNewObject";
    private const string CanvasType = "Grasshopper.GUI.Canvas.GH_Canvas";

    private static bool _started;

    public static bool Enabled
    {
        get => Instances.Settings.GetValue(SettingKey, true);
        set
        {
            Instances.Settings.SetValue(SettingKey, value);
            // Written at once so the choice survives a restart.
            Instances.Settings.WritePersistentSettings();
        }
    }

    public static void Start()
    {
        // Not locked; it relies on being called from loading on one thread.
        if (_started) return;
        _started = true;

        // Documents pick up the handler as they are added and drop it as they are removed.
        Instances.DocumentServer.DocumentAdded += (_, doc) => doc.ObjectsAdded += OnObjectsAdded;
        // Only documents added after Start get the handler; ones already open when it runs are not
        // hooked.
        Instances.DocumentServer.DocumentRemoved += (_, doc) => doc.ObjectsAdded -= OnObjectsAdded;
    }

    private static void OnObjectsAdded(object? sender, GH_DocObjectEventArgs e)
    {
        // Cheap checks run first so the stack walk in FromCanvas happens only when some component
        // could get lists.
        var added = e.Objects.OfType<GH_Component>().Where(InputLists.HasOnAdd).ToList();
        // FromCanvas must run here, inside the add, because the scheduled callback runs later on a
        // stack without the canvas frame.
        if (added.Count == 0 || !Enabled || !FromCanvas()) return;

        // A component placed from a script or opened with a file gets no lists, which would dirty a
        // document the user never changed. Only the instantiation from the canvas qualifies.
        e.Document.ScheduleSolution(10, doc =>
        {
            foreach (var component in added) InputLists.PlaceOnAdd(doc, component);
        });
    }

    /// <summary>True while the component is being instantiated from the canvas itself.</summary>
    private static bool FromCanvas()
    {
        try
        {
            return new System.Diagnostics.StackTrace(false).GetFrames()?.Any(f =>
            {
                var method = f.GetMethod();
                // Matches by method and type name, so the check depends on those names staying as
                // they are.
                return method?.Name == InstantiateMethod && method.DeclaringType?.FullName == CanvasType;
            }) == true;
        }
        catch (Exception)
        {
            // A stack that cannot be read counts as not from the canvas.
            return false;
        }
    }
}
