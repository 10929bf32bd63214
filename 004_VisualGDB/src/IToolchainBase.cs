/// <summary>
/// A build-system helper that a toolchain page carries along with the selected toolchain (the
/// base of <see cref="IToolchainValidator"/>).
/// </summary>
internal interface IToolchainBase
{
}
