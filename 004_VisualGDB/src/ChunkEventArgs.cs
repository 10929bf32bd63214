/*
 * Event arguments for chunk notifications, built as nested subclasses of an abstract base. A
 * handler picks the case by runtime type and reads that subclass's readonly payload: one added
 * item, a batch of keys and values, or a data block.
 */
using System;
using System.Windows;
using VisualGDBExtensibility;
using System.Windows.Forms;
using System.Windows.Controls;
using System.ServiceProcess;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
public abstract class ChunkEventArgs : System.EventArgs
{
    protected ChunkEventArgs()
    {
    }
    public class ItemAdded : ChunkEventArgs
    {
        public readonly ArrayHolder Item;
        public ItemAdded(ArrayHolder item)
        {
            this.Item = item;
        }
    }

    public class BatchAdded : ChunkEventArgs
    {
        /// <summary>
        /// Keys and Values are kept as the caller's arrays; readonly stops the fields from being
        /// reassigned but not the elements from being changed.
        /// </summary>
        public readonly Instruction[] Keys;
        public readonly InstructionLocation[] Values;
        public BatchAdded(Instruction[] keys, InstructionLocation[] values)
        {
            this.Keys = keys;
            Values = values;
        }
    }

    public class DataAdded : ChunkEventArgs
    {
        public readonly ILinearAddress Header;
        public readonly byte[] Data;
        public readonly int Length;
        public readonly bool Complete;
        public DataAdded(ILinearAddress header, byte[] data, int length, bool complete)
        {
            this.Header = header;
            this.Data = data;
            this.Length = length;
            Complete = complete;
        }
    }
}
