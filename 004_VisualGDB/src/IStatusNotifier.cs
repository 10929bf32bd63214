/*
 * Configuration set that raises StatusChanged with SourceEventArgs for status changes.
 */
using System;

public interface IStatusNotifier : ConfigurationSet
{
	event EventHandler<SourceEventArgs> StatusChanged;
}
