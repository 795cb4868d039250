// Stand-in for the worksheet host's SDK (SMath.Drawing): a plain replacement of the host program,
// holding only the members that the plug-in calls, and one IGraphics over System.Drawing.
using System.Drawing;

namespace SMath.Drawing
{
    public interface IGraphics
    {
        T Unwrap<T>() where T : class;

        void FillRectangle(ColorBrush brush, float x, float y, float width, float height);

        void DrawRectangle(ColorPen pen, float x, float y, float width, float height);
    }

    public class ColorBrush
    {
        public ColorBrush(Color color) { Color = color; }

        public Color Color { get; private set; }
    }

    public class ColorPen
    {
        public ColorPen(Color color) { Color = color; }

        public Color Color { get; private set; }
    }

    public class PaintEventOptions
    {
        public PaintEventOptions(IGraphics graphics, RectangleF clipRectangle)
        {
            Graphics = graphics;
            ClipRectangle = clipRectangle;
        }

        public IGraphics Graphics { get; private set; }

        public RectangleF ClipRectangle { get; private set; }
    }

    /// <summary>
    /// The host's drawing surface over a System.Drawing.Graphics, such as one of a bitmap.
    /// </summary>
    public class GdiGraphics : IGraphics
    {
        readonly System.Drawing.Graphics _graphics;

        public GdiGraphics(System.Drawing.Graphics graphics) { _graphics = graphics; }

        public T Unwrap<T>() where T : class { return _graphics as T; }

        public void FillRectangle(ColorBrush brush, float x, float y, float width, float height)
        {
            using (var b = new SolidBrush(brush.Color)) _graphics.FillRectangle(b, x, y, width, height);
        }

        public void DrawRectangle(ColorPen pen, float x, float y, float width, float height)
        {
            using (var p = new Pen(pen.Color)) _graphics.DrawRectangle(p, x, y, width, height);
        }
    }
}
