/*
 * Options page in the VisualGDB category whose settings object is the VisualGDBSettings field
 * named by PageName ("AI"), found by reflection and shown without flattening nested settings.
 */
using Microsoft.VisualStudio.Shell;
using System.Reflection;
using System.Runtime.InteropServices;

namespace VisualGDB.VSPackage.OptionsPages
{
	[ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
    public class AIOptionsPage : SettingsPageBase
    {
        protected override bool FlattenNestedSettings => false;

        public const string CategoryName = "VisualGDB";
        public const string PageName = "AI";

        protected override FieldInfo SettingsField => typeof(VisualGDBSettings).GetField(PageName);
    }
}
