using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

/// <summary>
/// One statement rule of a target definition, as StatementDefinitionParser reads it:
///     Name(param1 param2)
///         from: add_executable, refs.target_sources|target_link_libraries, file:{dir}/x.cmake
///         format: target_sources(%target PRIVATE @*)
///         insert: after add_executable|add_library
///         subformat: %kind=ON[Yes]|OFF[No] @files
///         groups: PRIVATE PUBLIC INTERFACE
///         flags: DeleteOnEmpty
/// The statements it stands for are found through its selectors ('from'); of those, the calls of
/// FormatType whose leading arguments are the format's components (the target's name, the edited
/// file, a parameter's value or a literal) are taken, and the rest of their arguments ('@*') are
/// the values that the rule's properties read and edit, laid out as Contents says. A value added
/// while no such statement exists makes one where Inserter says.
/// </summary>
public class StatementDefinition : IStatementRewriter<CMakeStatement, BuildRequest>
{
	public readonly string Name;
	public readonly Parameter2[] Parameters;
	public readonly StatementSelector[] Dependencies;
	public readonly string FormatType;
	public readonly FormatComponent[] Format;
	public readonly InsertionPolicy Inserter;
	public readonly FormatSpec Contents;

	public StatementDefinition(string name, Parameter2[] parameters, StatementSelector[] dependencies, string formatType, FormatComponent[] format, InsertionPolicy inserter, FormatSpec contents)
	{
		Name = name;
		Parameters = parameters ?? new Parameter2[0];
		Dependencies = dependencies ?? new StatementSelector[0];
		FormatType = formatType;
		Format = format ?? new FormatComponent[0];
		Inserter = inserter;
		Contents = contents ?? new FormatSpec();
	}

	public string Label => Name;

	public override string ToString() => Name;

	/// <summary>
	/// The statements of the rule for one target (and, for a file's property, one of its files):
	/// the values given after the rule's name in the property rules are its parameters, by
	/// position.
	/// </summary>
	public VariableModel.IVariableSource Rewrite(IStatementFactory<CMakeStatement, BuildRequest> factory, BuildLog2 log, CommandArguments arguments, IRewriteLogger logger, bool flag)
	{
		string[] values = arguments.Values ?? new string[0];
		if (values.Length != Parameters.Length)
			throw new Exception(string.Format("{0} expects {1} argument(s), but {2} were given", Name, Parameters.Length, values.Length));

		string[] prefix = Format.ArraySelect(c => c.GetText(logger, arguments.Argument, values));
		var statements = new List<CMakeStatement>();
		foreach (var selector in Dependencies)
		{
			// A statement found at a place that the target's backtrace names belongs to the
			// target even when it names it through a variable; one found by reading a whole file
			// has to name it.
			bool located = selector is StatementSelector.NamedStatementSelector || selector is StatementSelector.AllMatchingSelector;
			foreach (var statement in selector.SelectStatements(logger, factory, false))
			{
				if (statement != null && !statement.IsDeleted && !statements.Contains(statement) && Matches(statement, prefix, located))
					statements.Add(statement);
			}
		}

		return new StatementSet(this, factory, logger, prefix, statements);
	}

	bool Matches(CMakeStatement statement, string[] prefix, bool located)
	{
		if (!string.Equals(statement.Name, FormatType, StringComparison.InvariantCultureIgnoreCase))
			return false;
		if (statement.Arguments.Count < prefix.Length)
			return false;

		for (int i = 0; i < prefix.Length; i++)
		{
			if (located && Format[i] is FormatComponent.TargetComponent)
				continue;
			if (prefix[i] == null || !Format[i].Matches(statement.Arguments[i].Text, prefix[i]))
				return false;
		}
		return true;
	}

	/// <summary>
	/// The index of the argument that names the target ('%target' in the format), or -1.
	/// </summary>
	internal int NameArgumentIndex => Format.IndexOf(c => c is FormatComponent.TargetComponent) ?? -1;

	/// <summary>
	/// A parameter of the rule, named in its header and referenced by its format.
	/// </summary>
	public class Parameter2
	{
		public readonly string Name;

		public Parameter2(string name)
		{
			Name = name;
		}

		public override string ToString() => Name;
	}

	/// <summary>
	/// One leading argument of the statements of a rule.
	/// </summary>
	public abstract class FormatComponent
	{
		/// <summary>
		/// The argument text that the statements of the given target (and file) have here; null
		/// when there is none (a file's argument for a target-wide property).
		/// </summary>
		public abstract string GetText(IRewriteLogger logger, string file, string[] values);

		public virtual bool Matches(string argument, string expected) => argument == expected;

		/// <summary>
		/// '%target': the name the statements name the target by.
		/// </summary>
		public class TargetComponent : FormatComponent
		{
			public override string GetText(IRewriteLogger logger, string file, string[] values) => logger.Name;
		}

		/// <summary>
		/// '%file': the source file whose properties are edited, with forward slashes.
		/// </summary>
		public class FileComponent : FormatComponent
		{
			public override string GetText(IRewriteLogger logger, string file, string[] values) => file?.Replace('\\', '/');

			public override bool Matches(string argument, string expected) => argument?.Replace('\\', '/') == expected;
		}

		/// <summary>
		/// A keyword written as it is; CMake keywords are compared without case.
		/// </summary>
		public class LiteralComponent : FormatComponent
		{
			public readonly string Text;

			public LiteralComponent(string text)
			{
				Text = text;
			}

			public override string GetText(IRewriteLogger logger, string file, string[] values) => Text;

			public override bool Matches(string argument, string expected) => string.Equals(argument, expected, StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// The value that the property rules give a parameter of the rule.
		/// </summary>
		public class ParameterComponent : FormatComponent
		{
			public readonly int Index;
			public readonly Parameter2 Parameter;

			public ParameterComponent(int index, Parameter2 parameter)
			{
				Index = index;
				Parameter = parameter;
			}

			public override string GetText(IRewriteLogger logger, string file, string[] values) => values[Index];
		}
	}
}
