namespace Ralnedex.Common
{

   /// <summary>
   /// Structure to store codes
   /// </summary>
   public struct CodesStruct
   {
      /// <summary>
      /// Codes
      /// </summary>
      public int[] Codes;
   }
}
