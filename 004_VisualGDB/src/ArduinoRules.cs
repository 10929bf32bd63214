using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

/// <summary>
/// The statement that the sketch's property rules (arduino_cflags, arduino_ldflags, routed by
/// ArduinoFlagsProvider) edit: the Arduino build settings of the project, whose extra compiler and
/// linker flags the Arduino builder passes to the board core's compile and link recipes. The
/// settings hold one such statement; a change is saved and the code model read again.
/// </summary>
class ArduinoRules : ComponentReference
{
    readonly StatementList _Owner;

    public ArduinoRules(StatementList owner)
    {
        _Owner = owner;
    }

    IItemIndex ComponentReference.Owner => _Owner;

    CodeModel2.ComponentSource ComponentReference.MappedTo => null;

    /// <summary>
    /// The values of a new statement: the flags it starts with.
    /// </summary>
    public class Entry
    {
        public string[] CompilerFlags;
        public string[] LinkerFlags;
    }

    /// <summary>
    /// The project's Arduino build settings as the property rules see them: the one statement and
    /// the two flag lists.
    /// </summary>
    public class StatementList : IStatementList<ArduinoRules, Entry>
    {
        readonly BuildSystemBase _Project;
        readonly ArduinoRules[] _Statements;

        public readonly FlagList CompilerFlags;
        public readonly FlagList LinkerFlags;

        public StatementList(BuildSystemBase project)
        {
            _Project = project;
            _Statements = new[] { new ArduinoRules(this) };
            CompilerFlags = new FlagList(this, false);
            LinkerFlags = new FlagList(this, true);
        }

        ArduinoBuildSubsystemSettings Settings => _Project.ProjectSettings.Build as ArduinoBuildSubsystemSettings ?? throw new Exception("The project has no Arduino build settings");

        public IEnumerable<ArduinoRules> Statements => _Statements;

        public ArduinoRules GetStatement(int index) => _Statements[index];

        /// <summary>
        /// The build settings are one statement, so none can be added.
        /// </summary>
        public ArduinoRules InsertStatement2(InsertPosition position, ArduinoRules anchor, Entry args, out int index)
        {
            throw new NotSupportedException("The Arduino build settings hold a single set of flags");
        }

        /// <summary>
        /// The flags are read from the settings each time, so there is nothing to bring in step.
        /// </summary>
        public void Synchronize()
        {
        }

        public void Dispose()
        {
        }

        internal string[] GetFlags(bool linker) => linker ? Settings.ExtraLinkerFlags : Settings.ExtraCompilerFlags;

        internal void SetFlags(bool linker, string[] flags)
        {
            var settings = Settings;
            if (linker)
                settings.ExtraLinkerFlags = flags;
            else
                settings.ExtraCompilerFlags = flags;
            _Project.SaveSettings();
            _Project.ReloadCodeModel(false, null);
        }
    }

    /// <summary>
    /// The extra compiler (or linker) flags of the settings as a list property.
    /// </summary>
    public class FlagList : VariableModel.IArrayHolder
    {
        readonly StatementList _List;
        readonly bool _Linker;

        public FlagList(StatementList list, bool linker)
        {
            _List = list;
            _Linker = linker;
        }

        public string[] Items
        {
            get => _List.GetFlags(_Linker).EnsureNotNull();
            set => _List.SetFlags(_Linker, value);
        }

        public string[] Labels => null;
    }

    /// <summary>
    /// Gives the property rules the statement list of the project's settings (the rules read the
    /// project-wide settings, so the file name is not used).
    /// </summary>
    public class Source : IStatementFactory<ArduinoRules, Entry>
    {
        readonly BuildSystemBase _Project;

        public Source(BuildSystemBase project)
        {
            _Project = project;
        }

        public IStatementList<ArduinoRules, Entry> CreateStatement(string text) => new StatementList(_Project);
    }
}
