/// <summary>
/// How a channel handles the data of its second (stderr) stream; the values are libssh2's
/// LIBSSH2_CHANNEL_EXTENDED_DATA_* modes.
/// </summary>
public enum ChannelOptions
{
	Normal = 0,
	Ignore = 1,
	Merge = 2,
}
