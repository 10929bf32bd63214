using System;

/// <summary>
/// One property page that a project tree node offers: the page's type, the object whose settings
/// the page edits, and the page's title.
/// </summary>
public class PropertyPageEntry
{
	public Type PageType;
	public object Page;
	public string Title;
}
