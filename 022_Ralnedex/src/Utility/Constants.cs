namespace Ralnedex.Utility
{
    public class Constants
    {
        /// <summary>
        /// Pixel value of an erased image.
        /// </summary>
        public const int BlankColor = 0;
    }
}
