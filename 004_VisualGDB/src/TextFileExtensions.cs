using System.IO;

public static class TextFileExtensions
{
    public static void WriteFileIfChanged(this IndentedStringWriter writer, string fileName)
    {
        // The file name is combined under AppHost.DataDirectory, so a rooted fileName would replace that
        // directory.
        string tempPath = Path.Combine(AppHost.DataDirectory, fileName);
        Directory.CreateDirectory(AppHost.DataDirectory);
        string content = writer.ToString();
        // Skipping identical content keeps the file's timestamp, so anything keyed on modification
        // time sees no change.
        if (!File.Exists(tempPath) || File.ReadAllText(tempPath) != content)
        {
            File.WriteAllText(tempPath, content);
        }
    }
}
