/*
 * Shows the flags of one type as the owner's base flags, minus the removed deltas, plus the added
 * deltas, with the owner's required flags hidden. Setting stores the new list as deltas against
 * the base flags and then re-evaluates the current profile.
 */
using System;
using System.Linq;
using VisualGDBExtensibility;
using VisualGDBExpressions;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using MeldeTia.Tools;

internal partial class MbedFlagsSubsystem
{
	class MbedFlagsOption : SettingsNodeBaseImpl
	{
		readonly MbedFlagsSubsystem owner;
		readonly MbedBuildSubsystemSettings settings;
		readonly MbedFlagsType flagsType;

		public MbedFlagsOption(MbedFlagsSubsystem owner, MbedBuildSubsystemSettings settings, MbedFlagsType flagsType) : base(owner)
		{
			this.settings = settings;
			this.owner = owner;
			this.flagsType = flagsType;
		}

		protected override string[] Flags
		{
			get
			{
				var baseFlags = owner.GetFlags(flagsType) ?? new string[0];

				var deltas = settings?.BuildFlags;
				var removed = deltas?.RemovedFlags?.Get(flagsType) ?? new string[0];

				var activeFlags = baseFlags.Except(removed);

				var added = deltas?.AddedFlags?.Get(flagsType) ?? new string[0];

				return activeFlags.Concat(added).Except(owner.m_RequiredFlags).ToArray();
			}
			set
			{
				var currentFlags = owner.GetFlags(flagsType) ?? new string[0];
				var deltas = settings?.BuildFlags;

				if (deltas == null)
					settings.BuildFlags = deltas = new MbedProfile.FlagsDelta();

				deltas.AddedFlags.Set(flagsType, value.Except(currentFlags).ToArray());
				// Example: base {a, b} and new {b, c} give added {c} and removed {a}. Required
				// flags are never recorded as removed.
				deltas.RemovedFlags.Set(flagsType, currentFlags.Except(value).Except(owner.m_RequiredFlags).ToArray());
				owner.Profiles.CurrentProfile.Evaluate();
			}
		}

		public override string[] InheritedFlags => owner.GetFlags(flagsType).EnsureNotNull().Except(owner.m_RequiredFlags).ToArray();
	}
}
