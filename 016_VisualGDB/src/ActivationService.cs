using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using VisualGDB.Add_In;

/// <summary>
/// Hands work to the GUI thread of the add-in and tells the tool window controllers how a reason
/// activates their window. The reasons are the values of each controller's activation-reason enum;
/// their [ActivationReason]/[ActivationReasonInfo] attributes carry the default behaviour.
/// </summary>
internal class ActivationService
{
	readonly SynchronizationContext _Context;
	readonly Dictionary<Type, Dictionary<object, int>> _ReasonFlags = new Dictionary<Type, Dictionary<object, int>>();

	public ActivationService(SynchronizationContext context)
	{
		_Context = context ?? throw new ArgumentNullException(nameof(context));
	}

	/// <summary>
	/// Reads the flags of every value of an activation-reason enum. A type that is no enum (a
	/// controller without reasons) registers nothing.
	/// </summary>
	public void RegisterEnum(Type enumType)
	{
		if (!enumType.IsEnum)
			return;

		lock (_ReasonFlags)
		{
			if (_ReasonFlags.ContainsKey(enumType))
				return;

			var flags = new Dictionary<object, int>();
			foreach (var field in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
				flags[field.GetValue(null)] = GetFlags(field);
			_ReasonFlags[enumType] = flags;
		}
	}

	internal static int GetFlags(FieldInfo field)
	{
		var reason = field.GetCustomAttribute<ActivationReasonAttribute>();
		if (reason != null)
			return (int)reason.Reasons;
		var info = field.GetCustomAttribute<GalleRio.GUI.ActivationReasonInfoAttribute>();
		if (info != null)
			return (int)info.Flags;
		return 0;
	}

	/// <summary>
	/// A direct user request brings the window up explicitly; a reason shown implicitly by default
	/// opens it without focus; any other reason leaves a hidden window hidden until the user opens it.
	/// </summary>
	public ToolWindowActivationMode GetActivationMode<TReason>(TReason reason)
	{
		var chosen = GetChosenMode(reason);
		if (chosen.HasValue)
			return chosen.Value;

		int flags = 0;
		if (reason != null)
		{
			RegisterEnum(reason.GetType());
			lock (_ReasonFlags)
			{
				if (_ReasonFlags.TryGetValue(reason.GetType(), out var byValue))
					byValue.TryGetValue(reason, out flags);
			}
		}

		return ModeFromFlags(flags);
	}

	internal static ToolWindowActivationMode ModeFromFlags(int flags)
	{
		var f = (ZalmeZa.GUI.ActivationReasonFlags)flags;
		if ((f & ZalmeZa.GUI.ActivationReasonFlags.DirectUserRequest) != 0)
			return ToolWindowActivationMode.Explicit;
		if ((f & ZalmeZa.GUI.ActivationReasonFlags.ImplicitByDefault) != 0)
			return ToolWindowActivationMode.Implicit;
		return ToolWindowActivationMode.Delayed;
	}

	/// <summary>
	/// Stores the user's choice for one reason; it replaces the default of the reason's attribute
	/// from then on, also in later sessions.
	/// </summary>
	public void SetActivationMode<TReason>(TReason reason, ToolWindowActivationMode mode)
	{
		StoreChoice(reason, mode);
	}

	internal static void StoreChoice(object reason, ToolWindowActivationMode mode)
	{
		using (var key = AppHost.OpenRegistryKey(ChoicesKey, true))
			key?.SetValue(ChoiceName(reason), mode.ToString());
	}

	const string ChoicesKey = "ToolWindowActivation";

	static string ChoiceName(object reason) => reason.GetType().FullName + "." + reason;

	internal static ToolWindowActivationMode? GetChosenMode(object reason)
	{
		if (reason == null)
			return null;
		using (var key = AppHost.OpenRegistryKey(ChoicesKey, false))
		{
			if (key?.GetValue(ChoiceName(reason)) is string text && Enum.TryParse(text, out ToolWindowActivationMode mode))
				return mode;
		}
		return null;
	}

	public void Post(SendOrPostCallback callback, object state)
	{
		_Context.Post(callback, state);
	}

	public void Send(SendOrPostCallback callback, object state)
	{
		_Context.Send(callback, state);
	}
}
