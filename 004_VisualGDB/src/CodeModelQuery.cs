/*
 * Runs an Arduino build tool query to get the code model for a board. A scratch directory is
 * prepared and a template sketch is copied into it. The command line from ImageBuilder then writes
 * CodeModel.json, and that file is parsed into an ArduinoCodeModel. The work runs as a
 * non-blocking UI action with a progress message.
 */
using System;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDB.Backend.Arduino.PackageService;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Legacy;
using System.IO;
using VisualGDB.Backend.Arduino;
using VisualGDB;
using ZalmeZa.Commands;

class CodeModelQuery
{
    public static ArduinoCodeModel QueryCodeModel(string path)
    {
        // The temp file name is reused as a directory path, so any file at that path is deleted
        // before the directory is created.
        string buildDirectory = AppHost.GetTempFileName();
        if (File.Exists(buildDirectory))
            File.Delete(buildDirectory);
        Directory.CreateDirectory(buildDirectory);

        return AppHost.ActionRunner.PerformNonBlockingUIAction(new ItemizedAction<ArduinoCodeModel>((progress) => DoQueryCodeModel(progress, buildDirectory, path)),
            "Testing Arduino configuration", ErrorHandler.Default, new string[] { "Querying Arduino code model..." });
    }

    /// <summary>
    /// The path passed to QueryCodeModel arrives here as the board. A null result from running the
    /// command is treated as failure.
    /// </summary>
    private static ArduinoCodeModel DoQueryCodeModel(IItemizedProgressReporter progress, string buildDirectory, string board)
    {
        try
        {
            progress.ReportTaskProgress(-1, -1, null);
            string sketch = AppHost.TransformPath(@"ProjectTemplates\Arduino\Sketch.ino");
            string tempDir = Path.Combine(buildDirectory, "Sketch");
            string tempPath = Path.Combine(tempDir, Path.GetFileName(sketch));
            string buildDir = Path.Combine(buildDirectory, "Build");
            Directory.CreateDirectory(tempDir);
            Directory.CreateDirectory(buildDir);
            File.Copy(sketch, tempPath, true);

            var tempCodeModel = Path.Combine(buildDirectory, "CodeModel.json");
            
            var ac = ImageBuilder.QueryCodeModel(tempPath, buildDir, tempCodeModel, board);
            if (PortableShellUtils.ExecuteCommandLine(progress, ac.Command, ac.Arguments, ac.WorkingDirectory, ac.Environment) == null)
                throw new Exception("Failed to query Arduino code model");

            // Parsing happens before the finally block deletes the build directory that holds this
            // file.
            return (ArduinoCodeModel)JsonSerialization.DeserializeValue(typeof(ArduinoCodeModel), JsonReader.ParseDocument(File.ReadAllText(tempCodeModel)), false);
        }
        finally
        {
            // The scratch directory is removed whether or not the query succeeded. Any cleanup
            // error is swallowed, so it cannot replace the query's own result or exception.
            try
            {
                PackageInstaller.CleanupPackageFolder(buildDirectory);
            }
            catch { }
        }
    }
}
