/*
 * Windows Forms tests of PropertyGroupControl, run against an X display from the shared fixture.
 * They look up child controls by name and check the images the control loads. They also check that
 * a group bound with CollapsedByDefault shows collapsed once its form is shown.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class PropertyGroupControlTests : IClassFixture<XDisplayFixture>
{
    readonly XDisplayFixture _Display;

    public PropertyGroupControlTests(XDisplayFixture display)
    {
        _Display = display;
    }

    [Fact]
    public void TheGroupTakesItsDeleteImageAndItsExpanderImagesFromItsResources()
    {
        // Fails with a clear message instead of a Forms error when no display could be started.
        Assert.True(_Display.Available, "an X display (Xvfb) is needed for the Windows Forms control");
        using (var group = new PropertyGroupControl())
        {
            // Find with false searches only the direct children, so each name must sit at exactly
            // this level; Single also fails on duplicates.
            var header = group.Controls.Find("pnlHeader", false).Single();
            var delete = (Button)header.Controls.Find("bDelete", false).Single();
            Assert.Equal(new Size(16, 16), delete.Image.Size);
            // Expanded and collapsed, with the mask kept: the corners stay transparent.
            var expander = (Label)header.Controls.Find("lblExpanderIcon", false).Single();
            Assert.Equal(2, expander.ImageList.Images.Count);
            // Image 1 is the collapsed icon; an alpha of 0 at its top-left pixel shows
            // transparency was kept.
            Assert.Equal(0, ((Bitmap)expander.ImageList.Images[1]).GetPixel(0, 0).A);
        }
    }

    // A group marked collapsed by default is bound before its window is shown, and starts
    // collapsed once shown: the collapsed icon, only the header's height and no property box.
    [Fact]
    public void AGroupCollapsedByDefaultStartsCollapsed()
    {
        Assert.True(_Display.Available, "an X display (Xvfb) is needed for the Windows Forms control");
        // A host form is needed so that Show creates the window handles.
        using (var form = new Form())
        {
            var group = new PropertyGroupControl();
            form.Controls.Add(group);
            // Bound before Show, with an empty editor map since the group has no properties.
            group.BindGroup(new BSPEngine.PropertyGroup { Name = "Linker", CollapsedByDefault = true }, new Dictionary<string, Control>());
            form.Show();
            var header = group.Controls.Find("pnlHeader", false).Single();
            var expander = (Label)header.Controls.Find("lblExpanderIcon", false).Single();
            var name = header.Controls.Find("lblPropertyGroupName", false).Single();
            // Index 1 is the collapsed image, as in the first test.
            Assert.Equal(1, expander.ImageIndex);
            // Collapsed height is the name label's bottom plus 3 pixels.
            Assert.Equal(name.Bottom + 3, group.Height);
            Assert.False(group.Controls.Find("gbProperties", false).Single().Visible);
        }
    }
}
