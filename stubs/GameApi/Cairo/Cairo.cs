// Stand-in for the host game's API, written from the parts' calls: the 2D drawing library its GUI draws with.
// Nothing is drawn here.
namespace Cairo
{
    public enum Format { Argb32 }

    public struct TextExtents
    {
        public double Width, Height, YBearing;
    }

    public class ImageSurface : IDisposable
    {
        public int Width, Height;
        public ImageSurface(Format format, int width, int height) { Width = width; Height = height; }
        public void Finish() { }
        public void Dispose() { }
    }

    public class Context : IDisposable
    {
        public double LineWidth { get; set; }
        public Context(ImageSurface surface) { }
        public void Save() { }
        public void Restore() { }
        public void Translate(double tx, double ty) { }
        public void SetSourceRGBA(double r, double g, double b, double a) { }
        public void Rectangle(double x, double y, double width, double height) { }
        public void Fill() { }
        public void FillPreserve() { }
        public void Stroke() { }
        public void MoveTo(double x, double y) { }
        public void ShowText(string text) { }
        public void Dispose() { }
    }
}
