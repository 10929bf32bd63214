/*
 * Two-value placement choice. Default is zero, so an unassigned field reads as Default.
 */
using System;
using ZalmeZa.Documents;

public enum Placement
{
	Default,
	Custom
}
