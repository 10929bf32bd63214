/// <summary>
/// The startup item of a project as the IDE shows it in its list of startup items: the items to
/// choose from (f_2) and the chosen one (a_2).
/// </summary>
internal interface StartupTarget
{
	object[] f_2 { get; }

	object a_2 { get; set; }

	bool g_2 { get; }

	bool d_2(object a);
}
