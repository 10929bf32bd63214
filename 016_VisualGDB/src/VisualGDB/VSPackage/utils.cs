/*
 * Registration attributes that write debugger metadata into the package registration context. They
 * cover a port supplier, a debug engine with its capability values, an engine's exception list,
 * and a language's expression-evaluator and debugger-language entries. Each Register creates its
 * keys and closes them, and each Unregister removes the same top-level keys. AttributeRegistrar
 * applies every registration attribute found on another type.
 */
using System;
using Microsoft.VisualStudio.Shell;

namespace VisualGDB.VSPackage
{
    public class ProvidePortSupplierAttribute : RegistrationAttribute
	{
		private Type _PortSupplier;
		private Type _PortPicker;

		private string _PortSupplierKey;

		public ProvidePortSupplierAttribute(Type portSupplier, Type portPicker, string portSupplierID)
		{
			// The braces are passed as format arguments because literal braces in a format string
			// would need escaping; an ID "X" yields AD7Metrics\PortSupplier\{X}.
			_PortSupplierKey = string.Format("AD7Metrics\\PortSupplier\\{0}{1}{2}", "{", portSupplierID, "}");
			_PortSupplier = portSupplier;
			_PortPicker = portPicker;
		}

		public override void Register(RegistrationContext context)
		{
			var psk = context.CreateKey(_PortSupplierKey);

			psk.SetValue("Name", _PortSupplier.FullName);
			// Type.GUID prints without braces, so they are added around it.
			psk.SetValue("CLSID", "{" + _PortSupplier.GUID + "}");
			// PortPickerCLSID is written only when a picker type was given.
			if (_PortPicker != null)
				psk.SetValue("PortPickerCLSID", "{" + _PortPicker.GUID + "}");


			psk.Close();
		}

		public override void Unregister(RegistrationContext context)
		{
			context.RemoveKey(_PortSupplierKey);
		}
	}


	public class ProvideDebugEngineAttribute : RegistrationAttribute
	{
		private Type _Engine;

		private string _EngineKey;

		private string _PortSupplierGUID;

		/// <summary>
		/// Capability values are set as named attribute arguments; any left unset is written as 0.
		/// </summary>
		public int AddressBP;

		public int Attach;

		public int AutoSelectPriority;

		public int CallstackBP;

		public int DataBP;

		public int Disassembly;

		public int DumpWriting;

		public int FunctionBP;

		public int HitCountBP;

		public int SetNextStatement;

		public int SupportsEESearch;

		public int Exceptions;

		public ProvideDebugEngineAttribute(Type engine, string engineID, string portSupplierID)
		{
			_EngineKey = string.Format("AD7Metrics\\Engine\\{0}{1}{2}", "{", engineID, "}");
			_Engine = engine;
			_PortSupplierGUID = portSupplierID;

		}

		public override void Register(RegistrationContext context)
		{
			var ek = context.CreateKey(_EngineKey);

			ek.SetValue("CLSID", "{" + _Engine.GUID + "}");
			ek.SetValue("Name", _Engine.FullName);
			// The port supplier ID is written as given and wrapped in braces, so it must be passed
			// without them.
			ek.SetValue("PortSupplier", "{" + _PortSupplierGUID + "}");

			ek.SetValue("AddressBP", AddressBP);
			ek.SetValue("Attach", Attach);
			ek.SetValue("AutoSelectPriority", AutoSelectPriority);
			ek.SetValue("CallstackBP", CallstackBP);
			ek.SetValue("DataBP", DataBP);
			ek.SetValue("Disassembly", Disassembly);
			ek.SetValue("DumpWriting", DumpWriting);
			ek.SetValue("Exceptions", Exceptions);
			ek.SetValue("FunctionBP", FunctionBP);
			ek.SetValue("HitCountBP", HitCountBP);
			ek.SetValue("SetNextStatement", SetNextStatement);
			ek.SetValue("SupportsEESearch", SupportsEESearch);

			ek.Close();
		}

		public override void Unregister(RegistrationContext context)
		{
			context.RemoveKey(_EngineKey);
		}
	}

	public class ProvideDebugExceptionList : RegistrationAttribute
	{
		/// <summary>
		/// Registry path for the Exception list of a specific engine and filter.
		/// </summary>
		private readonly string _EngineExceptionsKey;

		/// <summary>
		/// List of exceptions to register.
		/// Format: NAME1[,!NAME2][,NAME3]
		/// </summary>
		private readonly string _SignalSpec;

		/// <summary>
		/// Create a new exception list provider
		/// </summary>
		/// <param name="engineID">GUID for the engine</param>
		/// <param name="category">Name of the exception category</param>
		/// <param name="signalSpec">List of exceptions to register</param>
		public ProvideDebugExceptionList(string engineID, string category, string signalSpec)
		{
			_EngineExceptionsKey = string.Format("AD7Metrics\\Exception\\{0}{1}{2}\\{3}", "{", engineID, "}", category);
			_SignalSpec = signalSpec;
		}

		public override void Register(RegistrationContext context)
		{
			var eek = context.CreateKey(_EngineExceptionsKey);

			// The category key itself gets Code 0 and State 0x20, the same values as a disabled
			// entry.
			eek.SetValue("Code", 0);
			eek.SetValue("State", 0x20);

			// Items are split on commas without trimming, so spaces become part of the subkey name
			// and each item must be non-empty because its first character is read. For example,
			// "A,!B" makes subkey A with State 0x21 and subkey B with State 0x20.
			foreach (var item in _SignalSpec.Split(','))
			{
				var exceptionName = item;
				var enabled = true;

				if (exceptionName[0] == '!')
				{
					enabled = false;
					exceptionName = exceptionName.Substring(1);
				}

				var ek = eek.CreateSubkey(exceptionName);
				ek.SetValue("Code", 0);
				if (enabled)
					ek.SetValue("State", 0x21);
				else
					ek.SetValue("State", 0x20);
				ek.Close();
			}

			eek.Close();
		}

		public override void Unregister(RegistrationContext context)
		{
			context.RemoveKey(_EngineExceptionsKey);
		}
	}


	public class ProvideDebugLanguagesAttribute : RegistrationAttribute
	{
		private string _EEKey;
		private string _DebuggerLanguageKey;
		private string _EngineID;
		private string _LanguageName;

		public ProvideDebugLanguagesAttribute(string languageServiceName, string engineID, string languageID, string languageName)
		{
			// The evaluator key nests a fixed GUID under the language ID, with both braced through
			// the format arguments.
			_EEKey = string.Format("AD7Metrics\\ExpressionEvaluator\\{0}{1}{2}\\{0}{3}{2}",
				"{", languageID, "}", "EFAF84B0-C30F-461C-98EB-3770AB31B1C4");

			_DebuggerLanguageKey = string.Format("Languages\\Language Services\\{0}\\Debugger Languages\\{1}{2}{3}",
				languageServiceName, "{", languageID, "}");

			_EngineID = engineID;
			_LanguageName = languageName;
		}

		public override void Register(RegistrationContext context)
		{
			var langKey = context.CreateKey(_EEKey);
			langKey.SetValue("Language", _LanguageName);
			langKey.SetValue("Name", _LanguageName);

			// The Engine subkey lists the braced engine ID under the value name 0.
			var engineKey = langKey.CreateSubkey("Engine");
			engineKey.SetValue("0", "{" + _EngineID + "}");
			engineKey.Close();

			langKey.Close();

			var key = context.CreateKey(_DebuggerLanguageKey);
			// A null value name writes the key's default value.
			key.SetValue(null, _LanguageName);
			key.Close();
		}

		public override void Unregister(RegistrationContext context)
		{
			// Removes both keys that Register writes.
			context.RemoveKey(_EEKey);
			context.RemoveKey(_DebuggerLanguageKey);
		}
	}
}


/// <summary>
/// Allows to register multiple attributes on a single type
/// </summary>
public class AttributeRegistrar : RegistrationAttribute
{
	private readonly Type _Implementor;

	public AttributeRegistrar(Type implementor)
	{
		_Implementor = implementor;
	}

	public override void Register(RegistrationContext context)
	{
		// Inherited registration attributes are included, and each one's own Register runs against
		// the same context.
		foreach (RegistrationAttribute attr in _Implementor.GetCustomAttributes(typeof(RegistrationAttribute), true))
			if (attr != null)
				attr.Register(context);
	}

	public override void Unregister(RegistrationContext context)
	{
		// Mirrors Register, unregistering the same set of attributes.
		foreach (RegistrationAttribute attr in _Implementor.GetCustomAttributes(typeof(RegistrationAttribute), true))
			if (attr != null)
				attr.Unregister(context);

	}
}
