/// <summary>
/// The part of an ESP-IDF CMake build's project_description.json that the project reads: the
/// sdkconfig file the build uses (relative to the project's source directory unless rooted) and
/// the prefix of the toolchain's tools (such as "xtensa-esp32-elf-"), which names its GDB. The
/// field names are the file's keys.
/// </summary>
public class ESPIDFProjectDescription
{
	public string config_file;
	public string monitor_toolprefix;
}
