using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisTypes;

namespace VisualGDB.Common_GUI.WPF.Embedded.Xilinx
{
	/// <summary>
	/// The BSP of one domain as XSCT edits it: the configurable parameters of its OS and of each
	/// library it uses ("bsp listparams", "bsp config"), written back to the BSP settings file
	/// with "bsp write". The platform and the domain are made active before each step.
	/// </summary>
	public class XilinxBSPConfigurationContext : ISelectableXilinxBSPScope
	{
		/// <summary>
		/// One parameter: the OS's (Library is null) or a library's.
		/// </summary>
		public class Parameter
		{
			public string Library { get; set; }
			public string Name { get; set; }
			public string OriginalValue { get; set; }
			public string Value { get; set; }

			public bool IsChanged => Value != OriginalValue;
		}

		readonly XsctSession _Session;
		readonly bool _UnderPlatformHeading;

		public DomainDescriptor Domain { get; }

		/// <summary>
		/// Under a platform heading the domain's own name is enough; alone it names its platform.
		/// </summary>
		public string Title => _UnderPlatformHeading ? Domain.DomainName : Domain.PlatformName + " / " + Domain.DomainName;

		public XilinxBSPConfigurationContext(XsctSession session, DomainDescriptor domain, bool underPlatformHeading)
		{
			_Session = session;
			Domain = domain;
			_UnderPlatformHeading = underPlatformHeading;
		}

		public override string ToString() => Title;

		void Activate()
		{
			if (!Domain.HasBSP)
				throw new Exception("Incomplete domain descriptor");
			_Session.SetActivePlatform(Domain.PlatformName);
			_Session.SetActiveDomain(Domain.DomainName);
		}

		public Parameter[] LoadParameters()
		{
			Activate();
			var result = new List<Parameter>();
			foreach (var name in XsctSession.ParseListing(_Session.RunCommand("bsp listparams -os")))
				result.Add(ReadParameter(null, name));

			foreach (var lib in XsctSession.ParseListing(_Session.RunCommand("bsp getlibs")).ToArray())
				foreach (var name in XsctSession.ParseListing(_Session.RunCommand("bsp listparams -lib " + XsctSession.Quote(lib))))
					result.Add(ReadParameter(lib, name));

			return result.ToArray();
		}

		Parameter ReadParameter(string library, string name)
		{
			string value = string.Join("\n", _Session.RunCommand("bsp config " + XsctSession.Quote(name))).Trim();
			return new Parameter { Library = library, Name = name, OriginalValue = value, Value = value };
		}

		/// <summary>
		/// Sets the parameters whose values were edited and saves the BSP settings; nothing is
		/// sent when none was.
		/// </summary>
		public void Apply(IEnumerable<Parameter> parameters)
		{
			var changed = parameters.Where(p => p.IsChanged).ToArray();
			if (changed.Length == 0)
				return;

			Activate();
			foreach (var p in changed)
			{
				_Session.RunCommand("bsp config " + XsctSession.Quote(p.Name) + " " + XsctSession.Quote(p.Value ?? ""));
				p.OriginalValue = p.Value;
			}
			_Session.RunCommand("bsp write");
		}
	}
}
