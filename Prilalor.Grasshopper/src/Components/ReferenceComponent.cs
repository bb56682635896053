/*
 * Builds the reference list for a render. Each image item is resolved to an image, checked to
 * exist on this computer, and paired by index with a role. When there are fewer roles than images,
 * the last role is reused. Items that cannot be resolved, that are missing, or whose role is
 * unknown are dropped with warnings. The kept references go to the output and to Shown for the
 * panel, and the component message summarises their roles.
 */
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Types;
using Prilalor.Core;
using Prilalor.Grasshopper.Display;
using Prilalor.Grasshopper.Types;

namespace Prilalor.Grasshopper.Components;

/// <summary>prilalor Reference: the images prilalor renders with as references, each taken for a role.</summary>
public sealed class ReferenceComponent : GH_Component
{
    /// <summary>More than this and prilalor refuses the render. Engines take fewer.</summary>
    internal const int MostReferences = 15;

    /// <summary>The references, for the panel.</summary>
    internal IReadOnlyList<ReferenceImage> Shown { get; private set; } = Array.Empty<ReferenceImage>();

    public ReferenceComponent()
        : base("prilalor Reference", "Reference", "Images prilalor renders with as references: a style, a material, an atmosphere, a color palette or a composition. Wire into prilalor Render's References.", "prilalor", "     Render") { }

    public override Guid ComponentGuid => new("a1678d31-b849-4510-b17d-fd508b4fcbe3");
    protected override System.Drawing.Bitmap Icon => Icons.Load("reference-24.png");
    public override GH_Exposure Exposure => GH_Exposure.secondary;
    /// <summary>
    /// Placeholder text for the panel when the Image input has nothing to show.
    /// </summary>
    internal string EmptyText => Messages.Placeholder(Params.Input[0]);

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
    {
        p.AddGenericParameter("Image", "Image", "Reference images: file paths, prilalor images or prilalor renders. A list makes one reference each.", GH_ParamAccess.list);
        p.AddTextParameter("Role", "Role", $"What each image gives the render: {string.Join(", ", ReferenceImage.Roles)} (\"colour\" works too). One role for all, or one per image. Default style.", GH_ParamAccess.list, "style");
        p[0].Optional = true;
        p[1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p) =>
        p.AddParameter(new PrilalorReferenceParam(), "References", "References", "The references, for prilalor Render's References.", GH_ParamAccess.list);

    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        InputLists.AppendMenu(this, menu);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        var pictures = new List<IGH_Goo>();
        var roles = new List<string?>();
        da.GetDataList(0, pictures);
        da.GetDataList(1, roles);

        var kept = new List<ReferenceImage>();
        var skipped = new List<string>();
        // With no images, the message says to connect some if nothing is wired, or reports waiting
        // if a source exists but has not delivered yet.
        if (pictures.Count == 0) Messages.Problem(this, Params.Input[0].SourceCount == 0 ? NextStep.Say("Connect reference images: image files, prilalor images or prilalor renders.") : Messages.Waiting(Params.Input[0], "image"));
        foreach (var (picture, index) in pictures.Select((p, i) => (p, i)))
        {
            // Null items are skipped silently and are not counted as skipped.
            if (picture is null) continue;
            var image = PrilalorReferenceGoo.ImageOf(picture);
            // Records the resolved path, or the item's text, so the warning can name it.
            if (image is null || !File.Exists(image.Path)) { skipped.Add(image?.Path ?? picture.ToString() ?? "an empty item"); continue; }

            // Pairing example: three images with roles [style, material] get style, material,
            // material. With no roles at all, null is passed to NormalizeRole.
            var asked = roles.Count == 0 ? null : roles[Math.Min(index, roles.Count - 1)];
            var role = ReferenceImage.NormalizeRole(asked);
            // An unknown role warns and drops that image.
            if (role is null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Role \"{asked}\" is not one of: {string.Join(", ", ReferenceImage.Roles)}."); continue; }

            kept.Add(new ReferenceImage(image, role));
        }

        if (skipped.Count == 1) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Not an image on this computer: {skipped[0]}");
        else if (skipped.Count > 1) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{skipped.Count} items are not images on this computer.");
        // A single role applies to every image without a remark.
        if (roles.Count > 1 && roles.Count != pictures.Count)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Fewer roles than images: the last role is used for the rest.");
        // This only warns; all kept references are still output.
        if (kept.Count > MostReferences)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"prilalor takes up to {MostReferences} references, on v4.6; other engines take fewer.");

        Shown = kept;
        // For example, three references all "style" show "3 × style", while mixed roles show "3
        // references".
        Message = kept.Count switch
        {
            0 => "",
            1 => kept[0].Role,
            _ => kept.Select(r => r.Role).Distinct().Count() == 1 ? $"{kept.Count} × {kept[0].Role}" : $"{kept.Count} references",
        };

        da.SetDataList(0, kept.Select(r => new PrilalorReferenceGoo(r)));
    }

    /// <summary>
    /// Uses the reference attributes, which draw the panel from Shown.
    /// </summary>
    public override void CreateAttributes() => m_attributes = new ReferenceAttributes(this);
}
