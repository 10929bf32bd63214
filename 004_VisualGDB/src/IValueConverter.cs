/// <summary>
/// An IValueSource2 that converts CommandOptions2 data into a value of type Ty.
/// </summary>
public interface IValueConverter<Ty> : IValueSource2
{
     Ty Convert(CommandOptions2 data);
}
