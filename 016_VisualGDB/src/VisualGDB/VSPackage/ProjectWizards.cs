using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Runtime.InteropServices;
using System.Windows.Forms;
#if VSTUDIO
using VisualGDB.Wizard.Custom;
#endif
using System;
using Dravidor.GUI.Portable.Services;
using GardaTec.Abstractions;
using ZalmeZa.Documents;

using JetBrains.Annotations;

using EnvDTE;
using VisualGDB.Interfaces.Plugins;
using GardaTec;
using VisualGDB.VSPackage.Wizard.Xilinx;
using System.ComponentModel.Design;

namespace VisualGDB.VSPackage {
    [ComVisible(true)]
    [System.Runtime.InteropServices.Guid("197A6A0A-F713-44E8-85C3-026069FE37D4")]
    public class AndroidProjectWizard : DteWizard<global::AndroidProjectWizard>
    {

	}

	[ComVisible(true)]
    [System.Runtime.InteropServices.Guid("792CDDD6-8BBD-46E0-AD6C-298C70841279")]
    public class CustomProjectWizard : DteWizard<VisualGDB.Wizard.Custom.CustomProjectWizardImpl>
    {

	}

	
	[ComVisible(true)]
    [System.Runtime.InteropServices.Guid("42FCD847-A4F3-4E6F-AF81-22508CE5A751")]
    public class EmbeddedProjectWizard : DteWizard<VisualGDB.Wizard.Embedded.EmbeddedProjectWizardImpl>
    {

	}


	[ComVisible(true)]
    [System.Runtime.InteropServices.Guid("70840D14-6B6E-4946-B131-776D142E3136")]
    public class IXVIRO32CubeMXProjectWizard : DteWizard<Ixviro32CubeMxProjectWizard>
    {

	}

	[ComVisible(true)]
    [System.Runtime.InteropServices.Guid("0EF8C6E0-06FD-40C3-8602-2F45E398A5D8")]
    public class LinuxProjectWizard : DteWizard<LinuxProjectTemplate>
    {

	}

	[ComVisible(true)]
    [System.Runtime.InteropServices.Guid("27D7376D-F486-42C9-97A3-43F8C8C47E72")]
    public class WindowsProjectWizard : DteWizard<MinGwProjectWizard>
    {

	}



	[ComVisible(true)]
    [System.Runtime.InteropServices.Guid("BBEAF9D5-30C5-4BD8-962E-F4C057C57539")]
    public class ESPIDFProjectWizard : AdaptedProjectWizardBase<ESPIDFProjectTemplate>
    {

	}


	[ComVisible(true)]
    [System.Runtime.InteropServices.Guid("AB7B798F-9649-4809-A63F-079D2EC26617")]
    public class ArduinoProjectWizard : DteWizard<ArduinoProjectTemplate>
    {

	}


	[ComVisible(true)]
    [System.Runtime.InteropServices.Guid("10625EE1-FD5D-4740-95B7-192DE036AB59")]
    public class MbedProjectWizard : AdaptedProjectWizardBase<MbedProjectTemplate>
    {

	}

	[ComVisible(true)]
    [System.Runtime.InteropServices.Guid("6029493D-F8CE-4407-AC9D-072CA34AA134")]
    public class NRFConnectProjectWizard : AdaptedProjectWizardBase<NRFConnectProjectTemplate>
    {

	}

	[ComVisible(true)]
    [System.Runtime.InteropServices.Guid("3C20AA8D-ABF0-4193-8D7B-78D4A5867730")]
    public class WICEDProjectWizard : AdaptedProjectWizardBase<WICEDProjectTemplate>
    {

    }

    [ComVisible(true)]
    [System.Runtime.InteropServices.Guid("1DF501C8-6B17-4293-A061-8194CADD0B32")]
    public class XilinxProjectWizard : AdaptedProjectWizardBase<XilinxProjectTemplate>
    {

    }

    [ComVisible(true)]
    [System.Runtime.InteropServices.Guid("0ECA0EA0-B991-478F-8EF4-0BB644C99E7E")]
    public class RaspberryPiPicoProjectWizard : AdaptedProjectWizardBase<RaspberryPiPicoProjectTemplate>
    {

    }
}
