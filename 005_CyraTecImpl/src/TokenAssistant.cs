/*
 * Concrete create-from-use actions for functions, constructors and fields. Each Apply asks the
 * engine for stub data using the offsets in the UsageSlot and wraps that data in a private
 * IBuildConfigurator. It shows the configurator in an oa1 dialog and reports whether it ended with
 * OK. The configurators supply items and groups to the dialog, build output through ResultTypes,
 * and split lines through EditBuilder.BuildEdits, except the field one, which returns the lines
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ZalmeZa;
using ZalmeZa.Editor.Coordinates;

internal class FunctionStubAction : UsageAction
{
	private string _DisplayName;

	public FunctionStubAction(UsageInfo props, UsageContext sfp, string actionName)
		: base(props, sfp)
	{
		_DisplayName = actionName;
	}

	public override string ToString()
	{
		return _DisplayName;
	}

	protected override bool Apply(ClangSourceAnalyzer sync, SourceCoordinates location, UsageSlot slot)
	{
		CppFileSession session = SourceFile.Context;
		// Lengths are end minus start offset; all offsets come from the same slot that Matches
		// converted.
		TemplateCatalog stub = session.Engine.BuildFunctionStub(session.MasterUnit, session.FilePath, slot.ExpressionStartOffset, slot.ExpressionEndOffset - slot.ExpressionStartOffset, slot.ParenthesisOffset, slot.NameStartOffset);
		using (oa1 form = new oa1(new FunctionStubSource(stub, slot, session), session, slot.NameStartOffset))
		{
			if (((DpiHelper)form).n() != DialogResult.OK)
				return false;
		}
		return true;
	}

	private class FunctionStubSource : IBuildConfigurator
	{
		private TemplateCatalog _Catalog;
		private string _Name;
		private ResultTypes _Results;
		private CppFileSession _Session;

		public FunctionStubSource(TemplateCatalog catalog, UsageSlot slot, CppFileSession session)
		{
			_Name = slot.Info.UsageText;
			_Catalog = catalog;
			_Results = new ResultTypes(_Name, session.Engine.Plugin);
			_Session = session;
		}

		public TemplateCatalog.TemplateItem[] Entries
		{
			get { return _Catalog.b; }
		}

		public TemplateCatalog.TemplateGroup[] Descriptors
		{
			get { return _Catalog.h; }
		}

		public bool IsActive
		{
			// Active when the 4 bit of g is clear.
			get { return ((int)_Catalog.g & 4) == 0; }
		}

		public ConfigurationFlags Kind
		{
			get
			{
				// The check for 5 must precede the & 4 test, since 5 also has that bit set.
				if ((int)_Catalog.g == 5)
					return ConfigurationFlags.Debug | ConfigurationFlags.Internal;
				if (((int)_Catalog.g & 4) != 0)
					return ConfigurationFlags.Release | ConfigurationFlags.Trace;
				return ConfigurationFlags.Debug | ConfigurationFlags.Release | ConfigurationFlags.Trace;
			}
		}

		public IBuildResult Build(ConfigurationFlags flags, bool unused, string first, string second)
		{
			return _Results.b(flags, _Catalog.c, _Catalog.h, true, first, second, null);
		}

		public KeyValuePair<string[], string[]> ResolvePair(string[] lines, string scope, string prefix)
		{
			// allowInitializers is true, so ":" also ends the declaration.
			return EditBuilder.BuildEdits(lines, _Name, scope, prefix, _Session.LanguageService, true);
		}
	}
}

/// <summary>
/// Creating with createChild true also builds a second instance with _CreateFields set and its own
/// display name, exposed through Parent.
/// </summary>
internal class ConstructorStubAction : UsageAction
{
	private string _DisplayName;
	private ConstructorStubAction _Child;
	private bool _CreateFields;

	public ConstructorStubAction(UsageInfo props, UsageContext sfp, bool createChild = true)
		: base(props, sfp)
	{
		_DisplayName = string.Format("Create constructor stub for '{0}'", props.UsageText);
		if (createChild)
			_Child = new ConstructorStubAction(props, sfp, false) { _CreateFields = true, _DisplayName = string.Format("Create constructor and fields for '{0}'", props.UsageText) };
	}

	public override string ToString()
	{
		return _DisplayName;
	}

	public override INode Parent
	{
		get { return _Child; }
	}

	protected override bool Apply(ClangSourceAnalyzer sync, SourceCoordinates location, UsageSlot slot)
	{
		CppFileSession session = SourceFile.Context;
		InitializerSpec spec = session.Engine.BuildMethodStub(session.MasterUnit, session.FilePath, slot.ParenthesisOffset);
		// The exception propagates out of Matches, which calls Apply without catching.
		if (string.IsNullOrEmpty(spec.f.f))
			throw new Exception("Cannot determine the constructed class");

		ConstructorStubSource source = new ConstructorStubSource(spec, slot, session);
		// With _CreateFields, an initializer-list dialog runs first, and its result becomes the
		// options passed to Generator.b. Cancelling it returns false before the stub dialog opens.
		if (_CreateFields)
		{
			using (BuildInitializerListForm form = new BuildInitializerListForm(spec, session, source.Generator.i(spec.c)))
			{
				if (((DpiHelper)form).n() != DialogResult.OK)
					return false;
				source.SetOptions(form.Result);
			}
		}

		using (oa1 form = new oa1(source, session, slot.NameStartOffset))
		{
			if (((DpiHelper)form).n() != DialogResult.OK)
				return false;
		}
		return true;
	}

	private class ConstructorStubSource : IBuildConfigurator
	{
		private InitializerSpec _Spec;
		public readonly ResultTypes Generator;
		private CppFileSession _Session;
		private ResultTypes.InitializerResult _Options;

		public ConstructorStubSource(InitializerSpec spec, UsageSlot slot, CppFileSession session)
		{
			_Spec = spec;
			// The class name from spec.f.b seeds the generator and is also the name BuildEdits
			// searches for.
			Generator = new ResultTypes(spec.f.b, session.Engine.Plugin);
			_Session = session;
		}

		public TemplateCatalog.TemplateItem[] Entries
		{
			get { return new TemplateCatalog.TemplateItem[] { _Spec.f }; }
		}

		public TemplateCatalog.TemplateGroup[] Descriptors
		{
			get { return _Spec.c; }
		}

		public bool IsActive
		{
			get { return false; }
		}

		public ConfigurationFlags Kind
		{
			get { return ConfigurationFlags.None; }
		}

		public IBuildResult Build(ConfigurationFlags flags, bool unused, string first, string second)
		{
			// _Options is null unless SetOptions ran after the initializer-list dialog.
			return Generator.b(flags, null, _Spec.c, true, first, second, _Options);
		}

		KeyValuePair<string[], string[]> IBuildConfigurator.ResolvePair(string[] lines, string scope, string prefix)
		{
			return EditBuilder.BuildEdits(lines, _Spec.f.b, scope, prefix, _Session.LanguageService, true);
		}

		internal void SetOptions(ResultTypes.InitializerResult options)
		{
			_Options = options;
		}
	}
}

internal class FieldStubAction : UsageAction
{
	public FieldStubAction(UsageInfo props, UsageContext sfp)
		: base(props, sfp)
	{
	}

	public override string ToString()
	{
		return string.Format("Create field/variable stub for '{0}'", Props.UsageText);
	}

	protected override bool Apply(ClangSourceAnalyzer sync, SourceCoordinates location, UsageSlot slot)
	{
		CppFileSession session = SourceFile.Context;
		// Expression and statement spans are passed as start offset plus length.
		mu1 stub = session.Engine.BuildStubSignature(session.MasterUnit, session.FilePath, slot.ExpressionStartOffset, slot.ExpressionEndOffset - slot.ExpressionStartOffset, slot.NameStartOffset,
			slot.StatementStartOffset, slot.StatementEndOffset - slot.StatementStartOffset);
		using (oa1 form = new oa1(new FieldStubSource(stub, slot, session), session, slot.NameStartOffset))
		{
			if (((DpiHelper)form).n() != DialogResult.OK)
				return false;
		}
		return true;
	}

	private class FieldStubSource : IBuildConfigurator
	{
		private mu1 _Stub;
		private UsageSlot _Slot;
		private CppFileSession _Session;
		private ResultTypes _Results;

		public FieldStubSource(mu1 stub, UsageSlot slot, CppFileSession session)
		{
			_Stub = stub;
			_Slot = slot;
			_Session = session;
			_Results = new ResultTypes(slot.Info.UsageText, session.Engine.Plugin);
		}

		public TemplateCatalog.TemplateItem[] Entries
		{
			get { return _Stub.c; }
		}

		public bool IsActive
		{
			// Active when the 4 bit of _Stub.b is clear.
			get { return ((int)_Stub.b & 4) == 0; }
		}

		public TemplateCatalog.TemplateGroup[] Descriptors
		{
			get { return new TemplateCatalog.TemplateGroup[0]; }
		}

		public ConfigurationFlags Kind
		{
			get { return ConfigurationFlags.None; }
		}

		public IBuildResult Build(ConfigurationFlags flags, bool unused, string first, string second)
		{
			// Only _Stub.a and second are used; flags and first are ignored.
			return _Results.h(_Stub.a, second);
		}

		public KeyValuePair<string[], string[]> ResolvePair(string[] lines, string scope, string prefix)
		{
			// No declaration/body split for fields: the lines come back as the first element, with
			// null as the second.
			return new KeyValuePair<string[], string[]>(lines, null);
		}
	}
}
