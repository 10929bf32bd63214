namespace SeggerEDP
{
	public enum ConnectionMode
	{
		/// <summary>
		/// The pretty names are the labels shown to the user.
		/// </summary>
		[PrettyName("USB (automatic)")]
		USBAuto,

		[PrettyName("USB (specific S/N)")]
		USBSpecific,

		[PrettyName("TCP/IP")]
		Remote,
	}
}
