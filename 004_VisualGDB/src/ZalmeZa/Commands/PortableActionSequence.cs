using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Xml.Serialization;

namespace ZalmeZa.Commands
{
    public class PortableActionSequence
    {
        public PortableAction[] Actions;
    }
}
