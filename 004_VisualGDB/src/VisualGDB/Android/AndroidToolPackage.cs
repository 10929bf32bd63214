/*
 * Describes one Android tool package by its type and derives the folder name it is expected to
 * install into.
 */
using System;
using System.Windows.Forms;
using VisualGDB.Wizard.Toolchains;
using MeldeTia;
using VisualGDB.Backend;

namespace VisualGDB.Android
{
    //Used to install Android tools
    public class AndroidToolPackage : AndroidFrameworkPackage
    {
        /// <summary>
        /// Serialized with the package, unlike LicenseText and ToolSubdirectory, which XmlIgnore
        /// keeps out.
        /// </summary>
        public AndroidPackageType PackageType;
        [System.Xml.Serialization.XmlIgnore]
        public string LicenseText;

        //Expected subdirectory into which the tool gets installed
        [System.Xml.Serialization.XmlIgnore]
        public string ToolSubdirectory
        {
            get
            {
                // The folder is the type's prefix plus the inherited PackageVersion; for example,
                // NDK with version "r10e" gives "android-ndk-r10e". HAXM has no folder and yields
                // null, while Unknown or any other value throws.
                switch (PackageType)
                {
                    case AndroidPackageType.SDK: return "android-sdk-" + PackageVersion;
                    case AndroidPackageType.NDK: return "android-ndk-" + PackageVersion;
                    case AndroidPackageType.JDK: return "jdk-" + PackageVersion;
                    case AndroidPackageType.ANT: return "ant-" + PackageVersion;
                    case AndroidPackageType.HAXM: return null;
                    default: throw new Exception("Unknown Android package type");
                }
            }
        }

        public enum AndroidPackageType
        {
            Unknown,
            SDK,
            NDK,
            JDK,
            ANT,
            HAXM
        }
    }
}
