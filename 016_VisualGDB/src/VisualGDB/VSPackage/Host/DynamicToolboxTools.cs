// Host stand-in: the IDE toolbox tools of the host program; the package only registers the
// assembly that holds them (here the program's own).
public static class DynamicToolboxTools
{
}
