using System;

namespace Ralnedex.Common
{
    /// <summary>
    /// Data of an ImageSizeChanged event: the new size of the image.
    /// </summary>
    public class ImageSizeChangedEventArgs : EventArgs
    {
        public ImageSizeChangedEventArgs(uint rows, uint cols)
        {
            Rows = rows;
            Cols = cols;
        }

        public uint Rows { get; private set; }

        public uint Cols { get; private set; }
    }
}
