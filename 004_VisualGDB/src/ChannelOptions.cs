/// <summary>
/// How a channel handles the data of its second (stderr) stream; the values are libssh2's
/// LIBSSH2_CHANNEL_EXTENDED_DATA_* modes. Merge puts stderr into the main stream, where a sudo
/// password prompt is then read with the output (ShellCommandBuilder).
/// </summary>
public enum ChannelOptions
{
	Normal = 0,
	Ignore = 1,
	Merge = 2,
}
