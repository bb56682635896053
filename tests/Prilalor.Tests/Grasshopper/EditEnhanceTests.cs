/*
 * Runs the Edit, Enhance and Animate components end to end on a Grasshopper canvas against the
 * StandIn render service. Each test signs in, places a Capture at width 512 and wires it into the
 * actions, then waits for the buttons to show prices before clicking. Paid tools are switched on
 * through the StandIn admin endpoint and switched back off in finally, because the collection
 * shares one account. Changed measures how much of a picture an action altered.
 */
using System.Drawing;
using System.Globalization;
using Prilalor.Core;
using Prilalor.Tests.Service;
using Rhino.Geometry;
using Xunit;

namespace Prilalor.Tests.Grasshopper;

/// <summary>The Edit, Enhance and Animate tabs on the canvas, against the render service stand-in.</summary>
[Collection(RenderServiceCollection.Name)]
public class EditEnhanceTests
{
    /// <summary>A closed curve drawn on the box's face is Mask's area; Edit and Erase change that area of a capture and leave the rest.</summary>
    [Fact]
    public void MaskedEditAndEraseChangeOnlyTheArea()
    {
        StandIn.SignedInAsync().GetAwaiter().GetResult();
        using var canvas = new Canvas();
        // A square on the box's face in the y = 0 plane, from 2 to 8 in x and z, added to the
        // model so Mask can take it by id.
        var face = canvas.Model.Objects.Add(new PolylineCurve([new(2, 0, 2), new(8, 0, 2), new(8, 0, 8), new(2, 0, 8), new(2, 0, 2)]), null);
        var capture = canvas.Place("Capture");
        Canvas.Set(capture, "Width", 512);
        var mask = canvas.Place("Mask");
        // Curves is given the object's id as text.
        Canvas.Set(mask, "Curves", face.ToString());
        var edit = canvas.Place("Edit");
        var erase = canvas.Place("Erase");
        foreach (var press in new[] { edit, erase })
        {
            canvas.Wire(capture, "Image", press, "Source");
            canvas.Wire(mask, "Region", press, "Region");
        }
        // Erase shows a price once its inputs are read, while Edit still waits for a prompt.
        canvas.Until(() => canvas.Buttons(erase)[0].Contains("credits"));
        Assert.StartsWith("Add a Prompt", Canvas.Status(edit));

        Canvas.Set(edit, "Prompt", "weathered copper cladding");
        canvas.Until(() => canvas.Buttons(edit)[0].Contains("credits"));
        canvas.Click(edit, "Edit");
        canvas.Click(erase, "Erase");
        // Both presses run together; Until polls until each has one image.
        canvas.Until(() => Canvas.Out(edit, "Images").Count == 1 && Canvas.Out(erase, "Images").Count == 1);

        // Area is parsed with the invariant culture, so the decimal point reads the same on any
        // machine.
        var area = double.Parse(Canvas.Out(mask, "Area")[0], CultureInfo.InvariantCulture);
        var source = Canvas.Path(capture, "Image");
        foreach (var press in new[] { edit, erase })
        {
            var changed = Changed(source, Canvas.Out(press, "Images")[0]);
            // Something must change, and no more of the picture than the masked area plus 0.01.
            Assert.InRange(changed, 0.0001, area + 0.01);
        }
    }

    /// <summary>Remove Background, then Adjust on its result, run on a free account; Extend, paid only, shows the plans link and spends nothing.</summary>
    [Fact]
    public void FreeEnhanceActionsRunAndExtendIsRefusedWhileUnpaid()
    {
        StandIn.SignedInAsync().GetAwaiter().GetResult();
        // The balance before, to check later that only the cutout was charged.
        var credits = Services.Api.AccountAsync(CancellationToken.None).GetAwaiter().GetResult().Credits;
        using var canvas = new Canvas();
        var capture = canvas.Place("Capture");
        Canvas.Set(capture, "Width", 512);
        var cutout = canvas.Place("Remove Background");
        var adjust = canvas.Place("Adjust");
        var extend = canvas.Place("Extend");
        canvas.Wire(capture, "Image", cutout, "Source");
        canvas.Wire(capture, "Image", extend, "Source");
        // Adjust works on Remove Background's result, not on the capture.
        canvas.Wire(cutout, "Results", adjust, "Source");
        // A crop of half by half, so the adjusted image should be half as wide and half as high.
        Canvas.Set(adjust, "Crop", 0, 0, 0.5, 0.5);
        canvas.Until(() => canvas.Buttons(cutout)[0].Contains("credits") && Canvas.Status(extend).Contains("needs a paid prilalor plan"));
        // Extend's status ends with the pricing page of the StandIn site.
        Assert.EndsWith(new Uri(StandIn.Site).Authority + "/pricing", Canvas.Status(extend));

        // Clicking Extend while unpaid runs nothing, so its Results stay empty.
        canvas.Click(extend, "Extend");
        canvas.Click(cutout, "Remove background");
        // Adjust is ready only once the cutout has an image, and it is free.
        canvas.Until(() => Canvas.Out(cutout, "Images").Count == 1 && canvas.Buttons(adjust)[0] == "Adjust · free");
        canvas.Click(adjust, "Adjust");
        canvas.Until(() => Canvas.Out(adjust, "Images").Count == 1);

        var (width, height) = StandIn.Size(Canvas.Out(cutout, "Images")[0]);
        Assert.Equal((width / 2, height / 2), StandIn.Size(Canvas.Out(adjust, "Images")[0]));
        Assert.Empty(Canvas.Out(extend, "Results"));
        var spent = int.Parse(Canvas.Out(cutout, "Price")[0]);
        // The balance drops by the cutout's price alone, so Adjust and Extend cost nothing.
        Assert.Equal(credits - spent, Services.Api.AccountAsync(CancellationToken.None).GetAwaiter().GetResult().Credits);
    }

    /// <summary>Upscale and Enhance show the plans link while unpaid; a click once the account is paid asks again, and they run.</summary>
    [Fact]
    public void UpscaleAndEnhanceRunOnceTheAccountIsPaid()
    {
        StandIn.SignedInAsync().GetAwaiter().GetResult();
        using var canvas = new Canvas();
        var capture = canvas.Place("Capture");
        Canvas.Set(capture, "Width", 512);
        var paid = new[] { canvas.Place("Upscale"), canvas.Place("Enhance") };
        foreach (var action in paid) canvas.Wire(capture, "Image", action, "Source");
        // Both start locked to paid plans.
        canvas.Until(() => paid.All(a => canvas.Buttons(a)[0].EndsWith("paid plans")));

        StandIn.AdminAsync("/admin/account", """{"paid_tools_available": true}""").GetAwaiter().GetResult();
        try
        {
            foreach (var action in paid)
            {
                // The first click after the account changes only refreshes the button to a price;
                // the second runs the action.
                canvas.Click(action, action.NickName);
                canvas.Until(() => canvas.Buttons(action)[0].Contains("credits"));
                canvas.Click(action, action.NickName);
            }
            canvas.Until(() => paid.All(a => Canvas.Out(a, "Images").Count == 1));
            var (width, height) = StandIn.Size(Canvas.Path(capture, "Image"));
            // Upscale doubles each side; Enhance keeps the size.
            Assert.Equal((width * 2, height * 2), StandIn.Size(Canvas.Out(paid[0], "Images")[0]));
            Assert.Equal((width, height), StandIn.Size(Canvas.Out(paid[1], "Images")[0]));
        }
        finally
        {
            // Put back so that later tests find an unpaid account.
            StandIn.AdminAsync("/admin/account", """{"paid_tools_available": false}""").GetAwaiter().GetResult();
        }
    }

    /// <summary>Animate shows its plan lock while the account is unpaid; once the account is paid and read again, it animates a capture into a clip.</summary>
    [Fact]
    public void AnimateIsLockedWhileUnpaidAndMakesAClipOncePaid()
    {
        StandIn.SignedInAsync().GetAwaiter().GetResult();
        using var canvas = new Canvas();
        var capture = canvas.Place("Capture");
        Canvas.Set(capture, "Width", 512);
        var animate = canvas.Place("Animate");
        canvas.Wire(capture, "Image", animate, "Source");
        canvas.Until(() => Canvas.Status(animate) == VideoAccess.LockedText);

        StandIn.AdminAsync("/admin/account", """{"paid_tools_available": true}""").GetAwaiter().GetResult();
        try
        {
            // As after signing in again: the account is read afresh.
            Services.NotifySessionChanged();
            canvas.Until(() => canvas.Buttons(animate)[0].Contains("credits"));
            canvas.Click(animate, "Animate");
            // A clip takes longer, so this wait is given 120.
            canvas.Until(() => Canvas.Out(animate, "Images").Count == 1, 120);
            Assert.EndsWith(".mp4", Canvas.Out(animate, "Images")[0]);
            // The output is the path of an .mp4 file that exists on disk.
            Assert.True(File.Exists(Canvas.Out(animate, "Images")[0]));
        }
        finally
        {
            StandIn.AdminAsync("/admin/account", """{"paid_tools_available": false}""").GetAwaiter().GetResult();
            // Forget is called so that what VideoAccess holds does not carry into later tests.
            VideoAccess.Forget();
        }
    }

    /// <summary>The share of the pictures' pixels that differ.</summary>
    static double Changed(string before, string after)
    {
        using var a = new Bitmap(before);
        using var b = new Bitmap(after);
        // Pixels are compared position by position, so the two pictures must be the same size.
        Assert.Equal(a.Size, b.Size);
        var changed = 0;
        for (var y = 0; y < a.Height; y++)
            for (var x = 0; x < a.Width; x++)
                if (a.GetPixel(x, y) != b.GetPixel(x, y)) changed++;
        // Worked through: 2,500 changed pixels out of 250,000 give 0.01.
        return (double)changed / (a.Width * a.Height);
    }
}
