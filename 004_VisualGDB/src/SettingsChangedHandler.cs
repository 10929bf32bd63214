/*
 * Signature of handlers that receive a sender and plain event arguments.
 */
using System;

public delegate void SettingsChangedHandler(object sender, EventArgs e);
