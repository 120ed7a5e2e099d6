using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace TALBEREL.CameraDetection
{
    /// <summary>
    /// A Memory manager for the PixelFormat32bppArgb images (Although only supports width = mod of 4)
    /// </summary>
    public class UnmanagedImageHelper
	{
		Bitmap baseImage;
		/// <summary>
		/// AFORGE Unmanaged image. Do not use Dispose on this image. Call this.Unlock() after reading to unlock the image memory
		/// </summary>
		public AForge.Imaging.UnmanagedImage UnmanagedImage;
		/// <summary>
		/// Locked bitmapdata. Call this.Unlock() after reading to unlock the image memory
		/// </summary>
		public BitmapData BitmapData;
		/// <summary>
		/// Object Width
		/// </summary>
		public int Width;
		/// <summary>
		/// Object Height
		/// </summary>
		public int Height;
		
		/// <summary>
		/// A Memory manager for the PixelFormat32bppArgb images (Although only supports width = mod of 4)
		/// </summary>
		/// <param name="width">Object Width</param>
		/// <param name="height">Object Height</param>
		public UnmanagedImageHelper(int width, int height)
		{
			// A Bitmap created with only a width and height uses PixelFormat32bppArgb.
			baseImage = new Bitmap(width, height);
			LockImage();
		}
		
		/// <summary>
		/// A Memory manager for the PixelFormat32bppArgb images (Although only supports width = mod of 4)
		/// </summary>
		/// <param name="width">Object Width</param>
		/// <param name="height">Object Height</param>
		/// <param name="pixelFormat">Must be PixelFormat32bppArgb</param>
		public UnmanagedImageHelper(int width, int height, PixelFormat pixelFormat)
		{
			baseImage = new Bitmap(width, height, pixelFormat);
			LockImage();
		}
		
		/// <summary>
		/// A Memory manager for the PixelFormat32bppArgb images (Although only supports width = mod of 4)
		/// </summary>
		/// <param name="bm">Bitmap (is locked by this constructor)</param>
		public UnmanagedImageHelper(Bitmap bm)
		{
			// The caller's bitmap is used as is, not copied, and stays locked until Unlock is
			// called.
			baseImage = bm;
			LockImage();
		}
		
		void LockImage()
		{
			Height = baseImage.Height;
			Width = baseImage.Width;
			// The lock keeps the bitmap's own pixel format, so no conversion happens, and it lasts
			// until Unlock is called.
			BitmapData = baseImage.LockBits(new Rectangle(0, 0, baseImage.Width, baseImage.Height), ImageLockMode.ReadOnly, baseImage.PixelFormat);
			// This image reads straight from the locked memory, so its pixels are only valid until
			// Unlock releases the lock.
			UnmanagedImage = new AForge.Imaging.UnmanagedImage(BitmapData);
		}
		
		/// <summary>
		/// Unlocks the Base Locked image memory
		/// </summary>
		public void Unlock()
		{
			// This must run before DisposeBaseImage, because the lock belongs to the base image.
			baseImage.UnlockBits(BitmapData);
            UnmanagedImage.Dispose();
		}

		/// <summary>
		/// Dispose of the base image (this will close the image pointer)
		/// </summary>
		public void DisposeBaseImage()
		{
			// Call Unlock first, while the base image is still alive.
			baseImage.Dispose();
		}
	}
}
