/*
 * Locates a red, green or blue object in the camera's current frame. It marks each pixel where the
 * chosen channel beats the other two into a mask, then runs AForge blob detection on that mask.
 * DisposeValues has to run before the first search, because it builds the blank, capture-sized
 * template that each search clones as its mask. The search shows the mask or merges it into the
 * camera's detection frame, then draws the largest blob's rectangle there. It returns that blob's
 * position through an ObjectLocation, and any failure is logged through the manager.
 */
using System;
using System.Drawing;
using AForge.Imaging;
using AForge.Imaging.Filters;

using System.Reflection;

namespace TALBEREL.CameraDetection
{
    public class ColorDetection
    {
        #region "Private Fields"

        private Camera gCamera;
        private TALBEREL gManager;
        /// <summary>
        /// Blank template mask at capture size, null until DisposeValues runs; each search marks a
        /// clone of it, so marks from earlier frames never carry over.
        /// </summary>
        private UnmanagedImage gUnManagedImage;
        #endregion

        #region "Internal Methods"
        internal ColorDetection(TALBEREL manager, Camera camera)
        {
            gCamera = camera;
            gManager = manager;
        }

        /// <summary>
        /// Releases the previous template and rebuilds it blank from the camera's current capture
        /// width, height and pixel format, so calling it again after those change keeps the mask
        /// matching new frames.
        /// </summary>
        internal void DisposeValues()
        {
            if (gUnManagedImage != null)
                gUnManagedImage.Dispose();
            using (var blank = new System.Drawing.Bitmap(gCamera.CaptureWidth, gCamera.CaptureHeight, gCamera.GetPixelFormat))
                gUnManagedImage = UnmanagedImage.FromManagedImage(blank);
        }
        #endregion

        #region "Public Methods"
        /// <summary>
        /// Returns an object location based on color detection between red, green and blue
        /// </summary>
        /// <param name="previewDetection">True = will display the color deteciton in the preview image box</param>
        /// <param name="objectColor">Red, green, or blue</param>
        /// <param name="searchObjectSizePixels">The size of the object to search for in pixels</param>
        /// <param name="colorBrightness">The brightness to use when calulating what is red, green or blue</param>
        /// <returns></returns>
        public ObjectLocation GetObjectLocationByColor(bool previewDetection, ColorEnum objectColor, int searchObjectSizePixels, byte colorBrightness)
        {
            var retObjLocation = new ObjectLocation(ObjectLocation.TrackingTypeEnum.Color);
            // An inactive camera gets the freshly built location back at once, with no scanning.
            if (!gCamera.IsActive) return retObjLocation;
            try
            {


                // Colour painted into the mask for matched pixels; it stays black only if
                // objectColor is none of the three enum members.
                Color objectColor1 = Color.Black;
                if (objectColor == ColorEnum.Blue)
                    objectColor1 = Color.Blue;
                else if (objectColor == ColorEnum.Green)
                    objectColor1 = Color.Green;
                else if (objectColor == ColorEnum.Red)
                    objectColor1 = Color.Red;

                // If DisposeValues has not run yet, the template is null and this throws, which
                // the catch below logs.
                var subsetImageColor = gUnManagedImage.Clone();
                for (int y = 0; y < gCamera.NextFrame.Height; y++)
                {
                    bool rowHit = false;
                    for (int x = 0; x < gCamera.NextFrame.Width; x++)
                    {
                        bool matched = false;
                        var px = gCamera.NextFrame.GetPixel(x, y);
                        if (objectColor == ColorEnum.Blue)
                        {
                            // Blue matches when it exceeds both red and green and Functions.Diff,
                            // given colorBrightness, accepts the gap from blue to each of them;
                            // the green and red branches mirror this.
                            if (px.R < px.B && px.G < px.B && Functions.Diff(colorBrightness, px.B, px.R) && Functions.Diff(colorBrightness, px.B, px.G))
                                matched = true;
                        }
                        else if (objectColor == ColorEnum.Green)
                        {
                            if (px.R < px.G && px.B < px.G && Functions.Diff(colorBrightness, px.G, px.R) && Functions.Diff(colorBrightness, px.G, px.B))
                                matched = true;
                        }
                        else if (objectColor == ColorEnum.Red)
                        {
                            if (px.B < px.R && px.G < px.R && Functions.Diff(colorBrightness, px.R, px.G) && Functions.Diff(colorBrightness, px.R, px.B))
                                matched = true;
                        }

                        if (matched)
                        {
                            subsetImageColor.SetPixel(x, y, objectColor1);
                            rowHit = true;
                        }
                        else
                        {
                            // Together with the loop's own x++, a miss moves the scan three
                            // columns on; for example, a miss at x=0 makes x=3 the next pixel
                            // checked.
                            x += 2;//skip two to the right
                        }
                    }
                    // A row without any match makes the scan jump two rows, for example from y=4
                    // to y=6.
                    if (!rowHit)
                        y += 1;//skip one down
                }


                BlobCounter bc = new BlobCounter();
                bc.FilterBlobs = true;
                // Largest blob comes first, so rects[0] below is the biggest one that passes the
                // size filter.
                bc.ObjectsOrder = ObjectsOrder.Size;
                bc.MinHeight = searchObjectSizePixels;
                bc.MinWidth = searchObjectSizePixels;
                // Blobs close to the full frame are rejected; on a 640x480 frame, widths above 630
                // or heights above 470 are filtered out.
                bc.MaxWidth = subsetImageColor.Width - 10;
                bc.MaxHeight = subsetImageColor.Height - 10;
                bc.ProcessImage(subsetImageColor);
                // Preview replaces the detection frame with a copy of the mask; otherwise the mask
                // is merged into whatever the detection frame already holds.
                if (previewDetection)
                    gCamera.NextFrameColorDetection = subsetImageColor.Clone();
                else
                {
                    var f = new Merge(subsetImageColor);
                    f.ApplyInPlace(gCamera.NextFrameColorDetection);
                }
                // The working mask can be freed here because the preview keeps its own clone and
                // the blob counter already holds its results.
                subsetImageColor.Dispose();

                Rectangle[] rects = bc.GetObjectsRectangles();
                if (rects.Length > 0)
                {
                    retObjLocation.isFound = true;
                    retObjLocation.Rect = rects[0];
                    retObjLocation.horizontalLocation = gCamera.RelativeX(retObjLocation.CenterX);
                    retObjLocation.verticalLocation = gCamera.RelativeY(retObjLocation.CenterY);
                    // The outline is drawn on the detection frame in both modes.
                    AForge.Imaging.Drawing.Rectangle(gCamera.NextFrameColorDetection, rects[0], Color.Blue);
                }
                return retObjLocation;
            }
            catch (Exception ex)
            {
                // The caller still gets the location object, which may be partly filled if the
                // failure came after isFound was set.
                gManager.Log(false, MethodBase.GetCurrentMethod().Name, ex);
                return retObjLocation;
            }
        }


        #region "Enums"
        /// <summary>
        /// Selects which channel must dominate in GetObjectLocationByColor.
        /// </summary>
        public enum ColorEnum
        {
            Red,
            Green,
            Blue
        }
        #endregion

        #endregion
    }
}
