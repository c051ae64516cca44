using System;
using System.IO;
using Ralnedex.Image;

// The image library's example: make a grayscale image, flip and threshold it, save it as TIFF,
// then write its JPEG thumbnail and print its histogram.
class Program
{
    static void Main(string[] args)
    {
        // The thumbnail's label is read from "<folder> <name>_<row>_<col>_<channel>".
        string dir = Directory.CreateDirectory(Path.Combine(args.Length > 0 ? args[0] : "image-example", "C1.1")).FullName;
        var image = new GrayscaleImage();
        image.SetTestImage(1);                              // 2000 x 2000, brighter to the right
        Manipulation.FlipImage(image);                      // now brighter to the left
        Manipulation.ThresholdImage(image, 1000, 0, 4000);  // left half 4000, right half 0
        image.SaveImage(Path.Combine(dir, "s_1_1_a.tif"));

        float mean, dev;
        Thumbnails.SaveJPGThumbnailForImage(image.Data, image.Width, image.Height, 200, Path.Combine(dir, "s_1_1_a.jpg"), out mean, out dev);
        var histogram = new Histogram(image.Data, 16);
        Console.WriteLine("Wrote s_1_1_a.tif and s_1_1_a.jpg in " + dir);
        Console.WriteLine("Histogram {0}-{1}: {2}", histogram.MinVal, histogram.MaxVal, string.Join(" ", histogram.Bins));
    }
}
