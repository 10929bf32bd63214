/*
 * Declares item kinds, where None, the first member, is the enum's default value.
 */
using System;
using Dravidor;
using System.Xml.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

public enum ItemKind
{
    None,
    Primary,
    Secondary,
};
