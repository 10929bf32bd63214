/*
 * Reference node whose look depends on what the reference points to. A bi3.f extension gets the
 * Chip icon and text built from llk, a bi3.l gets the UnitTest icon and its name, and anything
 * else keeps the base display. Both matched kinds set b, which switches ItemKind to g06.b;
 * CreateProperties then picks a matching browse object.
 */
using VisualGDB;
using VisualGDB.CMakeClient;

partial class ReferenceItem : CMakeReferenceItem
{
    public ReferenceItem(ProjectHost host, wt.c reference) : base(host, reference)
    {
    }

    public override bool ConfigureDisplay(object source)
    {
        if (!base.ConfigureDisplay(source))
            return false;

        // Reset on every call, so a node no longer pointing at a bi3.f or bi3.l falls back to
        // base.ItemKind.
        b = false;

        switch (ReferencedExtension)
        {
            case bi3.f bsp:
                k2 = CMakeImageIndex.Chip;

                // Example: llk "X" gives "X (Stand-alone)" when bsp.i is set and "X (dev)" when
                // lkl is "dev". When neither holds, the text from the base call is kept.
                if (bsp.i)
                    u = dac.llk + " (Stand-alone)";
                else if (!string.IsNullOrEmpty(bsp.lkl))
                    u = dac.llk + " (" + bsp.lkl + ")";

                b = true;
                p = new NullSettings("ref://bsp/" + dac.llk);
                break;
            case bi3.l testFramework:
                k2 = CMakeImageIndex.UnitTest;
                u = testFramework.a?.Name ?? dac.llk;
                p = new NullSettings("ref://testfw/" + dac.llk);
                b = true;
                break;
        }

        return true;
    }

    public override g06 ItemKind => b ? g06.b : base.ItemKind;
    object ReferencedExtension { get { return dac.f.u; }}

    /// <summary>
    /// Matches on the same dac.f.u as ReferencedExtension, with a null-conditional on dac.
    /// </summary>
    public override PropertyBag CreateProperties() => dac?.f.u switch
    {
        bi3.f _ => new CustomBrowseObject(new BSPBrowseObject(this), m2, "BSP Reference"),
        bi3.l _ => new CustomBrowseObject(new TestFWBrowseObject(this), m2, "Test Framework Reference"),
        _ => base.CreateProperties()
    };

    public partial class BSPBrowseObject
    {
        bi3.f Extension => _Item.ReferencedExtension as bi3.f;
        public BSPBrowseObject(ReferenceItem sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        public string Name => Extension?.d?.BSP?.PackageDescription;
        public string ID => Extension?.d?.BSP?.PackageID;
        public string Version => Extension?.d?.BSP?.PackageVersion;
        public string Directory => Extension?.d?.Directory;
        public string DeviceName => Extension?.lkl;
    }

    public partial class TestFWBrowseObject
    {
        bi3.l Extension => _Item.ReferencedExtension as bi3.l;
        public TestFWBrowseObject(ReferenceItem sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        public string Name => Extension?.a?.Name;
        public string ID => Extension?.a?.ID;
        public string Version => Extension?.a?.Version;
        public string Directory => Extension?.b;
    }
}
