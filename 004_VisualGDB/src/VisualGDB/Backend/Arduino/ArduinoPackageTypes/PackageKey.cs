using System;

namespace VisualGDB.Backend.Arduino.ArduinoPackageTypes
{
	/// <summary>
	/// Identifies an Arduino platform, tool or library by packager (author), name and version.
	/// Keys are equal when all three parts are equal; a null version is a key for any version.
	/// </summary>
	public struct PackageKey : IEquatable<PackageKey>
	{
		public readonly string Packager;
		public readonly string Name;
		public readonly string Version;

		public PackageKey(string packager, string name, string version)
		{
			Packager = packager;
			Name = name;
			Version = version;
		}

		/// <summary>
		/// A platform is named by its packager and architecture, as it is installed
		/// (packages/packager/hardware/architecture/version).
		/// </summary>
		public PackageKey(string packager, ArduinoPlatform platform)
			: this(packager, platform.architecture, platform.version)
		{
		}

		public PackageKey(string packager, ArduinoTool tool)
			: this(packager, tool.name, tool.version)
		{
		}

		public PackageKey(ArduinoPlatform.ToolDependency dependency)
			: this(dependency.packager, dependency.name, dependency.version)
		{
		}

		public enum PartialMatchKind
		{
			PackagerAndName,
		}

		public bool IsPartialMatch(PackageKey other, PartialMatchKind kind)
		{
			switch (kind)
			{
				case PartialMatchKind.PackagerAndName:
					return Packager == other.Packager && Name == other.Name;
				default:
					throw new ArgumentOutOfRangeException(nameof(kind));
			}
		}

		public bool Equals(PackageKey other) => Packager == other.Packager && Name == other.Name && Version == other.Version;

		public override bool Equals(object obj) => obj is PackageKey other && Equals(other);

		public override int GetHashCode() => ((Packager?.GetHashCode() ?? 0) * 397 ^ (Name?.GetHashCode() ?? 0)) * 397 ^ (Version?.GetHashCode() ?? 0);

		public override string ToString() => Version == null ? $"{Packager}:{Name}" : $"{Packager}:{Name}@{Version}";
	}
}
