/*
 * Holds a line number, a start-and-length span, and MEFClassInfo entries.
 */
using System.Collections.Generic;

namespace GalleRio
{
    public class LineColorizedArgs
    {
        public int LineNumber;
        public int Start, Length;

        public List<MEFClassInfo> Infos;
        
    }
}
