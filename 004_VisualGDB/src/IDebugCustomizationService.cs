/*
 * Disposable service combining settings application, a logging toggle, an enabled flag with a
 * change event, a loaded launch profile with its session and command runner, disconnection, and
 * enumeration of high-level language engines.
 */
using System;
using System.Collections.Generic;
using BSPEngine;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDBExtensibility;

internal interface IDebugCustomizationService : IDisposable
{
	bool IsEnabled { get; }
	event StateChangedHandler StateChanged;
	void ApplySettings(DebugCustomizationSettings settings, bool apply);
	void SetLogging(bool enabled);
	GdbSession2 Profile { get; }
	CommandRunner2 Transport { get; }
	string ProfileName { get; }
	void LoadProfile(DebugSessionBase.LaunchRequest profile);
	void Disconnect();
	IEnumerable<IHighLevelLanguageEngine> GetEngines();
	StepOverInterruptsContext StepContext { get; }
}
