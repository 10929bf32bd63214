/// <summary>
/// Something offered to the user under a caption (a view choice such as "View as Graph", or a
/// value converter picked by its name).
/// </summary>
public interface IValueSource2
{
    string Caption { get; }
}
