namespace Ralnedex.Common
{
    /// <summary>
    /// Extensions of the image files, without the leading dot.
    /// </summary>
    public static class Filename
    {
        /// <summary>16-bit TIFF image.</summary>
        public const string ImageFileExtension = "tif";

        /// <summary>Gel image, a TIFF file under another extension.</summary>
        public const string GelImageFileExtension = "gel";

        /// <summary>8-bit JPEG image.</summary>
        public const string CompressedImageFileExtension = "jpg";

        /// <summary>16-bit grayscale PNG image.</summary>
        public const string LosslessCompressedImageFileExtension = "png";
    }
}
