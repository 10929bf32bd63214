/// <summary>
/// An empty class with only a parameterless constructor. It holds no state or behavior.
/// </summary>
public class PlaceholderType2 {
    public PlaceholderType2() {
    }
}
