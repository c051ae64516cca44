namespace Ralnedex.Common
{
   using System;

   /// <summary>
   /// Delegate to handle an image size changed event
   /// </summary>
   public delegate void ImageSizeChangedEventHandler(object pgcSender, ImageSizeChangedEventArgs pArgs);

   /// <summary>
   /// Delegate to signal a visibility event
   /// </summary>
   public delegate void VisibilityChangedEventHandler(object pgcSender);
   
   /// <summary>
   /// A structure that holds image pixel data
   /// </summary>
   public struct ImageStruct
   {
      /// <summary>
      /// Data in the image
      /// </summary>
      public ushort[] Data;
      /// <summary>
      /// Height of the image
      /// </summary>
      public int Height;
      /// <summary>
      /// Width of the stream.
      /// </summary>
      public int Width;
   }

   /// <summary>
   /// Structure that has more than one image data
   /// </summary>
   public struct MultiChannelImageStruct
   {
      /// <summary>
      /// Array of image data
      /// </summary>
      public ImageStruct[] Images;
   }

   /// <summary>
   /// An interface to define an image
   /// </summary>
   public interface IImageBase : ICloneable
   {
      /// <summary>
      /// SyncRoot to lock on before accessing image data
      /// </summary>
      object SyncRoot { get; }

      /// <summary>
      /// Image width in pixels
      /// </summary>
      int Width { get; }

      /// <summary>
      /// Image height in pixels
      /// </summary>
      int Height { get; }

      /// <summary>
      /// Image data
      /// </summary>
      ushort[] Data { get; }

      /// <summary>
      /// ImageStruct object which holds  data and height and width of an image
      /// </summary>
      ImageStruct ImageStruct { get; }


      /// <summary>
      /// Image visibility
      /// </summary>
      bool Visible  { get; set; }

      /// <summary>
      /// Image event coalescer
      /// </summary>
      EventCoalescer<ImageChangedEventArgs> ImageChanged { get; }

      /// <summary>
      /// Resize image to specified dimensions and don't init the image data (fast).
      /// </summary>
      /// <param name="width">image width</param>
      /// <param name="height">image height</param>
      void ResizeImageNoInit(uint width, uint height);

      /// <summary>
      /// Counterpart of ResizeImageNoInit. Going by that method's description, this variant also
      /// initializes the image data, so it is the slower of the two.
      /// </summary>
      void ResizeImage(uint width, uint height);

      /// <summary>
      /// Validates all rows that are dirty in this image.
      /// </summary>
      void ValidateAllRows();

      /// <summary>
      /// Writes the image to the given file path. No ImageFormat or other format argument is taken
      /// here.
      /// </summary>
      void SaveImage(string path);

      /// <summary>
      /// Occurs when dimensions of this image changes
      /// </summary>
      event ImageSizeChangedEventHandler ImageSizeChanged;
      /// <summary>
      /// Occurs when the image visibility chanes
      /// </summary>
      event VisibilityChangedEventHandler VisibilityChanged;

      /// <summary>
      /// Call this to trigger an ImageSizeChanged event
      /// </summary>
      /// <param name="args">Event Data</param>
      void OnImageSizeChanged(ImageSizeChangedEventArgs args);

      /// <summary>
      /// Call this to trigger an ImageChanged event
      /// </summary>
      /// <param name="args">Event Data</param>
      void OnImageChanged(ImageChangedEventArgs args);
   }
}
