/*
 * Groups the embedded dynamic analysis settings (stack verifier, real-time watch, instrumented
 * functions) with per-feature RTOS switches, each of which pairs a feature ID with an enabled
 * flag.
 */
using System.Windows;
using Dravidor;
using ZalmeZa.Projects;
using ZalmeZa.Core.Settings;

namespace LanlaLix.Logic
{
	public enum StackVerifierMode
	{
		Auto,ExplicitSize,ExplicitBaseAndSize,Programmatic,
	}

	public struct RTOSFeatureSetting
	{
		public string FeatureID;
		public bool Enabled;
	}

	public struct EmbeddedDynamicAnalysisSettings
	{
		public StackVerifierSettings StackVerifier;
		public RealTimeWatchSettings RealTimeWatch;
		public InstrumentedFunctionSettings InstrumentedFunctions;
		public RTOSFeatureSetting[] RTOSFeatures;
	}
}
