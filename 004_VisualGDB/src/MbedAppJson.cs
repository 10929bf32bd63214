using System;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.FileFormats;

/// <summary>
/// The statements that the mbed_app.json property rule ("app_json", routed by MbedDescriptors)
/// edits: the project, as for the profile flags, with the "macros" list of the program's
/// mbed_app.json as its property. The file is read on each access; a change is written back to it
/// and the code model read again.
/// </summary>
class MbedAppJson : MbedConfiguration
{
    readonly MbedProjectSubsystem _Project;

    /// <summary>
    /// The macros (NAME or NAME=VALUE) that mbed_app.json defines for the program.
    /// </summary>
    public readonly VariableModel.IArrayHolder configuration;

    public MbedAppJson(MbedProjectSubsystem project)
        : base(project)
    {
        _Project = project;
        configuration = new MacroList(this);
    }

    string FilePath => Path.Combine(_Project.ProjectLocation.LocalPath, "mbed_app.json");

    JSONObject.Dictionary Load()
    {
        if (!File.Exists(FilePath))
            return new JSONObject.Dictionary();
        return JsonReader.ParseDocument(File.ReadAllText(FilePath)) as JSONObject.Dictionary ?? throw new Exception($"Failed to parse {FilePath}");
    }

    string[] GetMacros()
    {
        var macros = Load().TryLookupValue("macros") as JSONObject.List;
        return macros?.Contents.EnsureNotNull().OfType<JSONObject.String>().Select(m => m.Value).ToArray();
    }

    void SetMacros(string[] macros)
    {
        var document = Load();
        document["macros"] = new JSONObject.List(macros.EnsureNotNull().Select(m => (JSONObject)new JSONObject.String { Value = m }));
        File.WriteAllText(FilePath, document.Format(JSONObject.FormatFlags.None));
        _Project.ReloadCodeModel(false);
    }

    class MacroList : VariableModel.IArrayHolder
    {
        readonly MbedAppJson _File;

        public MacroList(MbedAppJson file)
        {
            _File = file;
        }

        public string[] Items
        {
            get => _File.GetMacros().EnsureNotNull();
            set => _File.SetMacros(value);
        }

        public string[] Labels => null;
    }
}
