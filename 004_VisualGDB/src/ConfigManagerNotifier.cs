using System;

/// <summary>
/// A configuration set that tells when its configuration or platform names change; c_2 adds a
/// listener.
/// </summary>
public interface ConfigManagerNotifier
{
	void c_2(EventHandler<ConfigEventArgs> handler);
}
