/*
 * Holds team-settings state, made of an enabled flag, a location, timestamps, and a list of
 * installed shared packages identified by ID and version.
 */
using System;
using System.Xml;
using System.Collections.Generic;
namespace VisualGDB.Backend.TeamSettings
{
	public class TeamSettingsState
	{
		public bool Enabled;
		public string Location;
		public DateTime Timestamp;
		
		/// <summary>
		/// StateTimestamp is excluded from XML serialization, unlike Timestamp.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public DateTime StateTimestamp;
		public List<SharedPackageID> InstalledSharedPackages = new List<SharedPackageID>();
	}
	
	public struct SharedPackageID
	{
		public string ID, Version;
		public SharedPackageID(string packageID, string packageVersion)
		{
		    this.ID = packageID;
		    this.Version = packageVersion;
		}
	}
}
