/*
 * Connection choices (automatic USB, USB by serial number, TCP/IP), each with display text.
 */
namespace SeggerEDP
{
	public enum ConnectionMode
	{
		[DisplayText("USB (automatic)")]
		USBAuto,

		[DisplayText("USB (specific S/N)")]
		USBSpecific,

		[DisplayText("TCP/IP")]
		Remote,
	}
}
