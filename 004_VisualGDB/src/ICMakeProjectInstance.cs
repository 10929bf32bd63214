/// <summary>
/// One of the roles that CMakeProject's class line names; no file calls a member through it, so
/// it declares none.
/// </summary>
internal interface ICMakeProjectInstance
{
}
