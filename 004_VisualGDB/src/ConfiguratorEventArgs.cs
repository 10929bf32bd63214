/*
 * Event arguments that add no data of their own to EventArgs.
 */
using System;

public class ConfiguratorEventArgs : EventArgs
{
}
