/*
 * Event arguments carrying one value, set once at construction and readonly afterwards.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;
using System.ServiceProcess;
public class ValueEventArgs3 : System.EventArgs
{
    public readonly a8 Value;
    public ValueEventArgs3(a8 value)
    {
        this.Value = value;
    }
}
