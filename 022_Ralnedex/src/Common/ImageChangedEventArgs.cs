using System;

namespace Ralnedex.Common
{
    /// <summary>
    /// Data of an ImageChanged event: the rows that changed. Made with no rows, it tells that the
    /// whole image changed.
    /// </summary>
    public class ImageChangedEventArgs : EventArgs
    {
        public ImageChangedEventArgs()
        {
        }

        public ImageChangedEventArgs(uint firstLine, uint numLines)
        {
            FirstLine = firstLine;
            NumLines = numLines;
        }

        public uint FirstLine { get; private set; }

        public uint NumLines { get; private set; }
    }
}
