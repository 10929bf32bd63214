/*
 * Describes RTOS analysis features as plain data: each has an ID, a display name, a default state,
 * the hooks it requires, two flag values and the RTOS objects it analyzes, chosen by native type
 * names.
 */
using Dravidor;
using System.Security.Cryptography;
using System.Windows;
using ZalmeZa.Tools;
using BSPEngine;
using ZalmeZa.GUI;
using System.Runtime.CompilerServices;

namespace LanlaLix.Logic
{
	public struct RTOSObject
	{
		public string[] NativeTypes;
		public RTOSObjectSelectionMode SelectionMode;
		public RTOSObjectPresentation[] PresentationForms;
		public AddressTransformation[] Transformations;
	}

	public struct AnalysisFeature
	{
		public string ID, UserFriendlyName;
		public bool EnabledByDefault;
		public string[] RequiredHooks;
		public uint FeatureFlag;
		public uint ActiveFeatureFlag;
		public RTOSObject[] AnalyzedObjects;
	}
}
