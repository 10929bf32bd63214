/// <summary>
/// Tells whether the language service behind the text-manager hook handles the file.
/// </summary>
public delegate bool FilePathFilter(string fileName);
