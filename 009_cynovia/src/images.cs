/*
 * Four 16x16 gray icons built once from path geometry strings, frozen and shared, with cancel
 * reusing the close image.
 */
using System.Windows.Media;

namespace cynovia
{
    /// <summary>
    /// 窗口按钮图片：关闭、确定、取消、最小化，画成16x16的灰色线条
    /// </summary>
    public static class images
    {
        public static readonly DrawingImage close = mark("M0,0 L16,16 M16,0 L0,16");
        public static readonly DrawingImage ok = mark("M1,8 L6,14 L15,2");
        public static readonly DrawingImage cancel = close;
        public static readonly DrawingImage mini = mark("M0,16 L16,16");

        private static DrawingImage mark(string geometry)
        {
            DrawingImage image = new DrawingImage(new GeometryDrawing(null, new Pen(Brushes.Gray, 2), Geometry.Parse(geometry)));
            // A frozen Freezable is read-only, so one static image can serve many controls and
            // threads.
            image.Freeze();
            return image;
        }
    }
}
