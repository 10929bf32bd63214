/// <summary>
/// Shows a project reference and restyles it when the target node holds a package or a test
/// framework. It then sets a chip or unit test image and a resource URL. The caption becomes the
/// name with a stand-alone tag or device name for a package, or the framework name for a test
/// framework. The item is also flagged as a package reference, so ItemKind reports Reference. Other
/// targets keep the base caption and kind. The flag is reset on each successful caption update, so
/// a target that changes kind is reclassified. Properties come from a browse object chosen by the
/// same content test. It reads the referenced content on each property access, so missing package
/// or framework data yields null values.
/// </summary>
class ReferenceFileItem : ReferenceItemBase
{
	bool m_IsPackageReference;

	public ReferenceFileItem(BuildInput input, ItemWrapper wrapper)
		: base(input, wrapper)
	{
	}

	public override bool UpdateCaption(object obj)
	{
		if (!base.UpdateCaption(obj))
			return false;

		m_IsPackageReference = false;
		object content = ReferencedContent;
		var bsp = content as BspInfo;
		if (bsp != null)
		{
			Image = ImageCatalog.ImageIndex.Chip;
			if (bsp.IsStandalonePackage)
				Caption = Reference.Name + " (Stand-alone)";
			else if (!string.IsNullOrEmpty(bsp.DeviceName))
				Caption = Reference.Name + " (" + bsp.DeviceName + ")";
			m_IsPackageReference = true;
			Url = new ResourceUrl("ref://bsp/" + Reference.Name);
		}
		else
		{
			var framework = content as TestFrameworkInfo;
			if (framework != null)
			{
				Image = ImageCatalog.ImageIndex.UnitTest;
				Caption = framework.Framework?.Name ?? Reference.Name;
				Url = new ResourceUrl("ref://testfw/" + Reference.Name);
				m_IsPackageReference = true;
			}
		}
		return true;
	}

	public override ItemCategory ItemKind => !m_IsPackageReference ? base.ItemKind : ItemCategory.Reference;

	object ReferencedContent => Reference.TargetNode.Content;

	public override IPropertyObject CreateBrowseObject()
	{
		var content = Reference?.TargetNode.Content;
		if (content is BspInfo)
			return new PropertyNode(new BSPBrowseObject(this), DisplayContext, "BSP Reference");
		if (content is TestFrameworkInfo)
			return new PropertyNode(new TestFWBrowseObject(this), DisplayContext, "Test Framework Reference");
		return base.CreateBrowseObject();
	}

	public class BSPBrowseObject
	{
		readonly ReferenceFileItem _Item;

		BspInfo Extension => _Item.ReferencedContent as BspInfo;

		public BSPBrowseObject(ReferenceFileItem sourceFileItem)
		{
			_Item = sourceFileItem;
		}

		public string Name => Extension?.LoadedBSP?.BSP?.PackageDescription;
		public string ID => Extension?.LoadedBSP?.BSP?.PackageID;
		public string Version => Extension?.LoadedBSP?.BSP?.PackageVersion;
		public string Directory => Extension?.LoadedBSP?.Directory;
		public string DeviceName => Extension?.DeviceName;
	}

	public class TestFWBrowseObject
	{
		readonly ReferenceFileItem _Item;

		TestFrameworkInfo Extension => _Item.ReferencedContent as TestFrameworkInfo;

		public TestFWBrowseObject(ReferenceFileItem sourceFileItem)
		{
			_Item = sourceFileItem;
		}

		public string Name => Extension?.Framework?.Name;
		public string ID => Extension?.Framework?.ID;
		public string Version => Extension?.Framework?.Version;
		public string Directory => Extension?.Directory;
	}
}
