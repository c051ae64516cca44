namespace Ralnedex.Image
{
   /// <summary>
   /// Type of histogram.
   /// </summary>
   public enum HistogramType
   {
      /// <summary>
      /// Used in core intensity images.
      /// </summary>
      CoreIntensity,
      /// <summary>
      /// Used in tango intensity images.
      /// </summary>
      TangoIntensity,
      /// <summary>
      /// Used in sector core intensity images.
      /// </summary>
      SectorCoreIntensity,
   }

   /// <summary>
   /// Provides an interface for arithmetic of the histogram's generic data type.
   /// </summary>
   public interface IHistogramArithmetic<T>
   {
      /// <summary>
      /// Get the minimum value held in a variable of this type.
      /// </summary>
      T MinValue { get; }

      /// <summary>
      /// Get the maximum value held in a variable of this type.
      /// </summary>
      T MaxValue { get; }

      /// <summary>
      /// Adds 1 to a value of the generic type.
      /// </summary>
      T Add1(T a);

      /// <summary>
      /// Subtract one value from another.
      /// </summary>
      T Subtract(T a, T b);

      /// <summary>
      /// Tests whether a given value of the generic type is zero.
      /// </summary>
      bool IsZero(T a);

      /// <summary>
      /// Converts an int to the generic type.
      /// </summary>
      T FromInt(int i);
   }
}
