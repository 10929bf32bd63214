using System;

/// <summary>
/// A node that shares its samples with other viewers: they subscribe to it and get each new sample
/// through their <see cref="IDataLinkHandler"/> until the subscription is disposed.
/// </summary>
public interface IValueLink
{
	/// <summary>
	/// The key of the data set reserved for this link, or null when none is reserved.
	/// </summary>
	string GetReservedId();

	IDisposable Subscribe(IDataLinkHandler handler);
}
