/// <summary>
/// The startup item of a project as the property grid edits it (an IValueEditor): the items to
/// choose from and the chosen one.
/// </summary>
internal interface StartupTarget : IValueEditor
{
}
