namespace TALBEREL.CameraDetection
{
    // The detectors that Camera makes and resets, with only what Camera calls.

    public class FaceDetection
    {
        internal FaceDetection(TALBEREL manager, Camera camera) { }
        internal void DisposeValues() { }
    }

    public class MotionDetection
    {
        internal MotionDetection(TALBEREL manager, Camera camera) { }
        internal void DisposeValues() { }
    }

    public class GlyphDetection
    {
        internal GlyphDetection(TALBEREL manager, Camera camera) { }
        internal void DisposeValues() { }
    }

    public class QRCodeDetection
    {
        internal QRCodeDetection(TALBEREL manager, Camera camera) { }
        internal void DisposeValues() { }
    }

    public class CustomDetection
    {
        internal CustomDetection(TALBEREL manager, Camera camera) { }
        internal void DisposeValues() { }
    }
}
