/*
 * Edits 16-bit pixel buffers in place: mirroring rows, filling a rectangle, two-level thresholding
 * and drawing a crosshair. Fill, threshold and crosshair each have two forms. One takes the raw
 * image structure and does unlocked pointer work on its pinned Data array. The other takes the
 * image-base wrapper, holds its SyncRoot lock around that call and then raises its changed event.
 * Flipping exists only in the wrapper form and holds the lock throughout.
 */
using System;
using System.Drawing;
using Ralnedex.Common;

namespace Ralnedex.Image
{
	public class Manipulation
	{
        /// <summary>
        /// Mirrors each row by swapping pixel x with pixel width-1-x over the first half of the
        /// row; for width 5 it swaps 0 with 4 and 1 with 3 and leaves column 2 alone.
        /// </summary>
        public unsafe static void FlipImage(IImageBase imageBase)
        {
            Int32 width;
            Int32 height;
            Int32 y;
            Int32 x;
            UInt16 tempPix;

            lock (imageBase.SyncRoot)
            {
                width = imageBase.Width;
                height = imageBase.Height;

                fixed (UInt16* p = imageBase.ImageStruct.Data)
                {
                    for (y = 0; y < height; y++)
                    {
                        // Only need to iterate over half the row
                        for (x = 0; x < width/2; x++)
                        {
                            // Swap pixel values
                            tempPix = p[y*width + x];
                            p[y*width + x] = p[y*width + width - 1 - x];
                            p[y*width + width - 1 - x] = tempPix;
                        }
                    }
                }
            }
        }

        public static void FillImage(IImageBase imageBase, UInt16 pixVal)
        {
            lock (imageBase.SyncRoot)
            {
                FillImage(imageBase, new Rectangle(0, 0, imageBase.ImageStruct.Width, imageBase.ImageStruct.Height), pixVal);
            }
        }

        public static void FillImage(ImageStruct image, UInt16 pixVal)
        {
            FillImage(image, new Rectangle(0, 0, image.Width, image.Height), pixVal);
        }

		public static void FillImage(IImageBase imageBase, Rectangle rect, UInt16 pixVal)
		{
            lock(imageBase.SyncRoot)
			    FillImage(imageBase.ImageStruct, rect, pixVal);
            // Fire the changed event
            imageBase.OnImageChanged(new ImageChangedEventArgs());
		}

		public unsafe static void FillImage(ImageStruct image, Rectangle rect, UInt16 pixVal)
		{
			Rectangle rectImage = new Rectangle(0, 0, image.Width, image.Height);

            // The rectangle must lie wholly inside the image, so the loops below never write
            // outside the buffer.
            if (rectImage.Contains(rect) == false)
            {
                throw new Exception("Illegal rectangle passed to Ralnedex.Image.Analysis.FillImage()");
            }

			fixed(UInt16 *imgData = image.Data)
			{
				//Fill the image with data
				UInt16	*rowPointer = &imgData[rect.Top*image.Width];
			
				for (int i = 0; i < rect.Height; i++)
				{
					UInt16 *pixelPointer = &rowPointer[rect.Left];
					for(int j = 0; j < rect.Width; j++)
					{
						*pixelPointer++ = pixVal;
					}
					
					// Rows are width pixels apart, so stepping by the image width, not the
					// rectangle width, reaches the same column one row down.
					rowPointer+=image.Width;
				}
			}
		}

		public static void ThresholdImage(IImageBase imageBase, UInt16 threshold, UInt16 pixelBelow, UInt16 pixelAbove)
		{
			lock(imageBase.SyncRoot)
				ThresholdImage(imageBase.ImageStruct, threshold, pixelBelow, pixelAbove);
            // Fire the changed event
            imageBase.OnImageChanged(new ImageChangedEventArgs());
		}

        public unsafe static void ThresholdImage(ImageStruct image, UInt16 threshold, UInt16 pixelBelow, UInt16 pixelAbove)
		{
			fixed(UInt16 *imgData = image.Data)
			{
				UInt16 *pixelPtr = imgData;
			    UInt16* end = imgData + image.Width*image.Height;
				// Pixels equal to the threshold count as above: with threshold 100, a pixel of 100
				// becomes pixelAbove and 99 becomes pixelBelow.
				while(pixelPtr < end)
				{
					*pixelPtr = (*pixelPtr >= threshold) ? pixelAbove : pixelBelow;
					pixelPtr++;
				}
			}
		}

		public static void DrawCrosshair(IImageBase imageBase, Point location, UInt16 color, DrawMode mode, Size crossHairSize, Int32 lineThickness)
		{
			lock(imageBase.SyncRoot)
				DrawCrosshair(imageBase.ImageStruct, location, color, mode, crossHairSize, lineThickness);

            // Fire the changed event
            imageBase.OnImageChanged(new ImageChangedEventArgs());
		}

		/// <summary>
		/// Draws a vertical bar lineThickness columns wide and crossHairSize.Height tall and a
		/// horizontal bar as thick and crossHairSize.Width long, both centred on location; pixels
		/// outside the image are skipped one by one. With location (10,10), thickness 3 and height
		/// 5 the vertical bar covers columns 9 to 11, rows 8 to 12.
		/// </summary>
		public unsafe static void DrawCrosshair(ImageStruct image, Point location, UInt16 color, DrawMode mode, Size crossHairSize, Int32 lineThickness)
		{
			fixed(UInt16 *imgData = image.Data)
			{
				//Draw vertical lines
                Int32 left = location.X - (lineThickness/2);
                for(Int32 j = 0; j < lineThickness; j++)
				{
					if(left >= 0 && left < image.Width)
					{
                        Int32 top = location.Y - (crossHairSize.Height/2);
						for(Int32 i = 0; i < crossHairSize.Height; i++)
						{
							if (top >= 0 && top < image.Height)
							{
                                Int32 address = (top * image.Width) + left;
								DrawPixel(imgData + address, color, mode);
							}
                            top++;
						}
					}
					left++;
				}

				//Draw horizontal lines
                Int32 botm = location.Y - (lineThickness/2);
				// Both loops draw the square where the bars cross, so in Xor mode those pixels are
				// toggled twice and end up unchanged.
				for(Int32 j = 0; j < lineThickness; j++)
				{
					if(botm >= 0 && botm < image.Height)
					{
                        Int32 right = location.X - (crossHairSize.Width/2);
						for(Int32 i = 0; i < crossHairSize.Width; i++)
						{
							if (right >= 0 && right < image.Width)
							{
                                Int32 address = (botm * image.Width) + right;
								DrawPixel(imgData + address, color, mode);
							}
                            right++;
						} 
					}
                    botm++;
				} 
			}
		}

		/// <summary>
		/// Copy writes the colour; Xor ignores the colour and flips only the top bit, so a second
		/// Xor on the same pixel restores it.
		/// </summary>
		private unsafe static void DrawPixel(UInt16 *pPixel, UInt16 color, DrawMode mode)
		{
			switch(mode)
			{
				case DrawMode.Copy:
					*pPixel = color;
					break;
				case DrawMode.Xor:
					*pPixel ^= 0x8000;
					break;
			}
		}

		public enum DrawMode
		{
			Copy,
			Xor
		}
	}
}
