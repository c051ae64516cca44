namespace Ralnedex.Common
{

   /// <summary>
   /// Structure to store core locations
   /// </summary>
   public struct CoreLocationsStruct
   {
      /// <summary>
      /// Core locations
      /// </summary>
      public FloatPoint[] Locations;
   }
}
