
/// <summary>
/// Receives tri-state boolean values (true, false or null) and a completion call.
/// </summary>
internal interface INullableSink
{
	void OnValue(bool? f);
	void Complete();
}
