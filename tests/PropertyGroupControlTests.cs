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
        Assert.True(_Display.Available, "an X display (Xvfb) is needed for the Windows Forms control");
        using (var group = new PropertyGroupControl())
        {
            var header = group.Controls.Find("pnlHeader", false).Single();
            var delete = (Button)header.Controls.Find("bDelete", false).Single();
            Assert.Equal(new Size(16, 16), delete.Image.Size);
            // Expanded and collapsed, with the mask kept: the corners stay transparent.
            var expander = (Label)header.Controls.Find("lblExpanderIcon", false).Single();
            Assert.Equal(2, expander.ImageList.Images.Count);
            Assert.Equal(0, ((Bitmap)expander.ImageList.Images[1]).GetPixel(0, 0).A);
        }
    }
}
