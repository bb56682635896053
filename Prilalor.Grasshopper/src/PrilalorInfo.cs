using Grasshopper.Kernel;

namespace Prilalor.Grasshopper;

/// <summary>
/// Describes the plug-in to Grasshopper: its name, icon, description, id, author and version.
/// </summary>
public sealed class PrilalorInfo : GH_AssemblyInfo
{
    public override string Name => "prilalor";

    public override System.Drawing.Bitmap Icon => Icons.Load("prilalor-24.png");

    public override string Description =>
        "Render Grasshopper views with prilalor, on your prilalor.ai account and its credits.";

    /// <summary>
    /// Grasshopper identifies the plug-in by this id, so it must never change once documents use
    /// it.
    /// </summary>
    public override Guid Id => new("6d0c3c0e-5a4b-4f7e-9a62-2f1d7c9b8e41");

    public override string AuthorName => "prilalor.ai";

    public override string AuthorContact => "hello@prilalor.example";

    /// <summary>
    /// Three parts of the assembly version, such as 1.2.3; the fixed text is used only when the
    /// assembly has no version.
    /// </summary>
    public override string Version =>
        typeof(PrilalorInfo).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";
}
