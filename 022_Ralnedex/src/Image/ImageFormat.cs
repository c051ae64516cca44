namespace Ralnedex.Image
{
    /// <summary>
    /// Image Output format
    /// </summary>
    public enum ImageFormat
    {

        /// <summary>
        /// Jpeg with no metadata
        /// </summary>
        Jpeg,

        /// <summary>
        /// Png
        /// </summary>
        Png,

        /// <summary>
        /// Tiff with metadata
        /// </summary>
        Tiff
    }
}
