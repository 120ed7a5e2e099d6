/*
 * Checks UnmanagedImageHelper on an existing bitmap and on bitmaps it creates. The test reads
 * pixels through the locked data, unlocks it, and then disposes the base image. Helpers built from
 * a width and height alone, or with an explicit format, both report Format32bppArgb and read back
 * what was written.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Xunit;
using TALBEREL.CameraDetection;

namespace Tests
{
    public class UnmanagedImageHelperTests
    {
        [Fact]
        public void ReadsALockedBitmapThenUnlocksIt()
        {
            var bitmap = new Bitmap(8, 2, PixelFormat.Format32bppArgb);
            bitmap.SetPixel(5, 1, Color.FromArgb(128, 10, 20, 30));
            var helper = new UnmanagedImageHelper(bitmap);
            Assert.Equal(8, helper.UnmanagedImage.Width);
            Assert.Equal(Color.FromArgb(128, 10, 20, 30), helper.UnmanagedImage.GetPixel(5, 1));
            // Untouched pixels of a new 32bppArgb bitmap are fully transparent black.
            Assert.Equal(Color.FromArgb(0, 0, 0, 0), helper.UnmanagedImage.GetPixel(4, 1));
            helper.Unlock();
            // GDI+ refuses SetPixel on a locked bitmap, so this call shows Unlock released the
            // lock.
            bitmap.SetPixel(0, 0, Color.Red);
            helper.DisposeBaseImage();

            foreach (var made in new[] { new UnmanagedImageHelper(4, 3), new UnmanagedImageHelper(4, 3, PixelFormat.Format32bppArgb) })
            {
                Assert.Equal(3, made.Height);
                Assert.Equal(PixelFormat.Format32bppArgb, made.BitmapData.PixelFormat);
                made.UnmanagedImage.SetPixel(3, 2, Color.Blue);
                // Blue written without an explicit alpha reads back with alpha 255.
                Assert.Equal(Color.FromArgb(255, 0, 0, 255), made.UnmanagedImage.GetPixel(3, 2));
                made.Unlock();
                made.DisposeBaseImage();
            }
        }
    }
}
