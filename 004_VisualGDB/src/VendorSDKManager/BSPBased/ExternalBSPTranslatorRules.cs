namespace VendorSDKManager.BSPBased
{
	/// <summary>
	/// The rules that translate vendor device packages into BSPs (BSPTranslators.xml).
	/// </summary>
	public class ExternalBSPTranslatorRules
	{
	}
}
