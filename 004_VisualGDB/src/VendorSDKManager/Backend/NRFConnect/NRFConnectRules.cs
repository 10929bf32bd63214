/*
 * Holds, as plain data, the patterns and locations used for nRF Connect handling: regexes for the
 * Zephyr kernel project, app and output targets, boards, platforms and MCU configuration entries;
 * config, SVD, board, sample and requirements paths; MCU naming rules; the toolchain name; and
 * nrfjprog and nrfutil settings.
 */
using Dravidor;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using ZalmeZa.Tools;
using System.Windows;
using System.Collections.Concurrent;
using Dravidor.GUI;
using MeldeTia;

namespace VendorSDKManager.Backend.NRFConnect
{
	public struct NRFConnectRules
	{
		public SerializableRegex ZephyrKernelProject;
		public SerializableRegex MainAppTarget;
		public SerializableRegex MainOutputTarget;
		public string ConfigFilePath;
		public string SVDFileDirectory;
		public string[] ExcessivelyOverwrittenFiles;
		public string BoardsDirectory, CustomBoardsDirectory;
		public SerializableRegex BoardDirectoryRegex, BoardID, BoardName, PlatformWhitelist;
		public SerializableRegex MCUConfigurationEntry;
		public MCUNameRule[] MCUNameRules;
		public string[] RequirementsFiles;
		public SerializableRegex BoardIDRegex;
		public SerializableRegex DeviceSelectionCommand;

		public struct MCUNameRule
		{
			public SerializableRegex Regex;
			public string Format;
		}
		public string SampleDirectories;
		public string BareMetalSamplesDirectory;
		public string GCCToolchainName;
		public struct NRFJProgRegexes
		{
			public string ProgramAppFLASH;
			public string ProgramNetworkFLASH;
			public string ResetDevice;
			public string USBSerialNumber;
		}
		/// <summary>
		/// Groups the nrfjprog patterns, which are stored as plain strings, unlike the
		/// SerializableRegex fields above.
		/// </summary>
		public NRFJProgRegexes NRFJprog;
		public string NRFUtilPackageURL, NRFUtilTargetDir;
	}
}
