/// <summary>
/// Which edition tier or mode a command's placeholder needs (see CommandDescriptor.IsVisible):
/// a and c always, b the lower tier, e the higher tier, d preview mode, f and g never.
/// </summary>
public enum VisibilityScope
{
	a,
	b,
	c,
	d,
	e,
	f,
	g,
}
