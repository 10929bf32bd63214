/// <summary>
/// A source of toolchains that the toolchain manager offers (an installation kind that it can
/// find or import).
/// </summary>
public interface IToolchainProvider
{
}
