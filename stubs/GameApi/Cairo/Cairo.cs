// Stand-in for the host game's API, written from the parts' calls: the 2D drawing library its GUI draws with.
// Nothing is drawn here: a surface keeps the rectangles filled on it, with their colours.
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
        public List<(double X, double Y, double Width, double Height, double R, double G, double B, double A)> Filled { get; } = new();
        public void Finish() { }
        public void Dispose() { }
    }

    public class Context : IDisposable
    {
        public double LineWidth { get; set; }
        private readonly ImageSurface surface;
        private (double R, double G, double B, double A) source;
        private readonly List<(double X, double Y, double Width, double Height)> path = new();

        public Context(ImageSurface surface) { this.surface = surface; }
        public void Save() { }
        public void Restore() { }
        public void Translate(double tx, double ty) { }
        public void SetSourceRGBA(double r, double g, double b, double a) => source = (r, g, b, a);
        public void Rectangle(double x, double y, double width, double height) => path.Add((x, y, width, height));
        public void Fill() { FillPreserve(); path.Clear(); }
        public void FillPreserve() => surface?.Filled.AddRange(path.Select(r => (r.X, r.Y, r.Width, r.Height, source.R, source.G, source.B, source.A)));
        public void Stroke() => path.Clear();
        public void MoveTo(double x, double y) { }
        public void ShowText(string text) { }
        public void Dispose() { }
    }
}
