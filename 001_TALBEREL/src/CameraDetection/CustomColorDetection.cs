/*
 * Locates an object in the camera's current frame whose pixels fall inside caller-given hue,
 * saturation and luminance ranges, using AForge's HSLFiltering and BlobCounter. Only the largest
 * blob that is at least searchObjectSizePixels wide and high is reported, with its rectangle and
 * camera-relative position in an ObjectLocation. A purple outline is drawn on the camera's
 * detection frame. DisposeValues rebuilds a blank capture-sized image held by the class, and any
 * error in the search is logged through the manager while the location built so far is returned.
 */
using System;
using System.Drawing;
using System.Reflection;
using AForge.Imaging;
using AForge.Imaging.Filters;

namespace TALBEREL.CameraDetection
{
    public class CustomColorDetection
    {
        #region "Private Fields"

        private Camera gCamera;
        private TALBEREL gManager;
        private UnmanagedImage gUnManagedImage;
        #endregion

        #region "Internal Methods"
        internal CustomColorDetection(TALBEREL manager, Camera camera)
        {
            gCamera = camera;
            gManager = manager;
        }



        /// <summary>
        /// Frees the previous image and builds a blank one from the camera's current capture width,
        /// height and pixel format.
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
        /// Custom Color Detection. Valid Range: Hue 0-239, Saturation 0-1 (float), Luminance 0-1 (float)
        /// </summary>
        /// <param name="previewDetection">True = will display the color deteciton in the preview image box</param>
        /// <param name="searchObjectSizePixels">The size of the object to search for in pixels</param>
        /// <param name="hueMin">Hue Min</param>
        /// <param name="hueMax">Hue Max</param>
        /// <param name="saturationMin">Saturation Min</param>
        /// <param name="saturationMax">Saturation Max</param>
        /// <param name="luminanceMin">Luminance Min</param>
        /// <param name="luminanceMax">Luminance Max</param>
        /// <returns></returns>
        public ObjectLocation GetObjectLocationByColor(bool previewDetection, int searchObjectSizePixels, int hueMin, int hueMax, float saturationMin, float saturationMax, float luminanceMin, float luminanceMax)
        {
            var retObjLocation = new ObjectLocation(ObjectLocation.TrackingTypeEnum.Color);
            // An inactive camera gets the freshly built location back without filtering.
            if (!gCamera.IsActive) return retObjLocation;
            try
            {

                // Pixels inside all three ranges keep their colour and the rest are filled, so the
                // blob counter sees only the selected colour band.
                var filter = new HSLFiltering();
                filter.Hue = new AForge.IntRange(hueMin, hueMax);
                filter.Saturation = new AForge.Range(saturationMin, saturationMax);
                filter.Luminance = new AForge.Range(luminanceMin, luminanceMax);

                // apply the filter
                UnmanagedImage filtered = filter.Apply(gCamera.NextFrame);
                BlobCounter bc = new BlobCounter();
                bc.FilterBlobs = true;
                // Largest blob first, so rects[0] is the biggest one that passes the size limits.
                bc.ObjectsOrder = ObjectsOrder.Size;
                bc.MinHeight = searchObjectSizePixels;
                bc.MinWidth = searchObjectSizePixels;
                // Near-full-frame blobs are excluded; a 640x480 frame allows widths up to 630 and
                // heights up to 470.
                bc.MaxWidth = filtered.Width - 10;
                bc.MaxHeight = filtered.Height - 10;
                bc.ProcessImage(filtered);
                // Without preview the detection frame keeps its earlier contents, and only the
                // outline below changes it.
                if (previewDetection)
                    gCamera.NextFrameColorDetection = filtered.Clone();
                // Apply returned a new image, so it is released here once the preview copy exists
                // and the blob counter holds its results.
                filtered.Dispose();

                Rectangle[] rects = bc.GetObjectsRectangles();
                if (rects.Length > 0)
                {
                    retObjLocation.isFound = true;
                    retObjLocation.Rect = rects[0];
                    retObjLocation.horizontalLocation = gCamera.RelativeX(retObjLocation.CenterX);
                    retObjLocation.verticalLocation = gCamera.RelativeY(retObjLocation.CenterY);
                    // Purple marks custom-range detections on the shared detection frame.
                    AForge.Imaging.Drawing.Rectangle(gCamera.NextFrameColorDetection, rects[0], Color.Purple);
                }
                return retObjLocation;
            }
            catch (Exception ex)
            {
                // Logged under this method's name, and the location object is returned even if
                // partly filled.
                gManager.Log(false, MethodBase.GetCurrentMethod().Name, ex);
                return retObjLocation;
            }
        }

        #endregion
    }
}
