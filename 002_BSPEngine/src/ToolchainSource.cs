using System;
using System.IO;

namespace BSPEngine
{
	/// <summary>
	/// Where a toolchain's directory was found: a registry value written by the toolchain's
	/// installer, an auto-detected location, an import by the user, or any other known directory.
	/// </summary>
	public abstract class ToolchainSource
	{
		public readonly string Directory;

		protected ToolchainSource(string directory)
		{
			Directory = directory;
		}

		/// <summary>
		/// The directory was found and exists.
		/// </summary>
		public virtual bool IsValid
		{
			get
			{
				try
				{
					return !string.IsNullOrEmpty(Directory) && System.IO.Directory.Exists(Directory);
				}
				catch
				{
					return false;
				}
			}
		}

		public override string ToString() => Directory;

		static string ReadValue(Microsoft.Win32.RegistryKey key, string name)
		{
			try
			{
				return (key?.GetValue(name) as string)?.TrimEnd('\\', '/');
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// A value under the program's own toolchain key (name = value name, value = directory).
		/// </summary>
		public class RegistryKey : ToolchainSource
		{
			public readonly string ValueName;

			public RegistryKey(Microsoft.Win32.RegistryKey key, string valueName) : base(ReadValue(key, valueName))
			{
				ValueName = valueName;
			}
		}

		/// <summary>
		/// A value that another vendor's installer wrote under the program's third-party key.
		/// </summary>
		public class ThirdPartyRegistryKey : RegistryKey
		{
			public ThirdPartyRegistryKey(Microsoft.Win32.RegistryKey key, string valueName) : base(key, valueName)
			{
			}
		}

		/// <summary>
		/// Found through a known registry location; the components of the key's path are kept, so
		/// that a version can be read from them.
		/// </summary>
		public class AutoDetected : ToolchainSource
		{
			public readonly string[] RegistryPathComponents;
			public readonly string RegistryKeyPath;

			public AutoDetected(string directory, string[] registryPathComponents, string registryKeyPath) : base(directory)
			{
				RegistryPathComponents = registryPathComponents;
				RegistryKeyPath = registryKeyPath;
			}
		}

		/// <summary>
		/// Found by one of a known toolchain's detection rules.
		/// </summary>
		public class AutoDetectedAdvanced : ToolchainSource
		{
			public readonly ToolchainDetectionRule Rule;

			public AutoDetectedAdvanced(string directory, ToolchainDetectionRule rule) : base(directory)
			{
				Rule = rule;
			}
		}

		/// <summary>
		/// A directory that the user pointed at.
		/// </summary>
		public class Imported : ToolchainSource
		{
			public Imported(string directory) : base(directory)
			{
			}
		}

		public class Other : ToolchainSource
		{
			public Other(string directory) : base(directory)
			{
			}
		}
	}
}
