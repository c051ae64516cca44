namespace Ralnedex.Image
{
   /// <summary>
   /// Structure containing information about a histogram peak.
   /// </summary>
   public struct LocalMaximumStruct
   {
      /// <summary>
      /// Index of the histogram bin where the peak is.
      /// </summary>
      public int BinIndex;
      /// <summary>
      /// Value of the histogram bin where the peak is.
      /// </summary>
      public float Height;
      /// <summary>
      /// Percentile.
      /// </summary>
      public float Percentile;
   }
}
