/*
 * Builds a frozen vector image from four stroked path geometries, or returns null if building it
 * throws.
 */
using System.Windows.Media;

namespace pl.elmetix.MyDeskViewer;

internal static class DirectChatIcons
{
    internal static ImageSource Load(Brush stroke = null)
    {
        try
        {
            // A solid brush is copied into a new brush, so freezing the image does not touch the
            // caller's brush; any other brush, or none, gives black.
            var pen = new Pen(stroke is SolidColorBrush b ? new SolidColorBrush(b.Color) : Brushes.Black, 50d)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            var group = new DrawingGroup();
            // Round caps turn each 0.3-unit segment into a dot about as wide as the 50-unit pen.
            group.Children.Add(new GeometryDrawing(null, pen, Geometry.Parse("M156,211.2h0.3")));
            group.Children.Add(new GeometryDrawing(null, pen, Geometry.Parse("M256,211.2h0.3")));
            group.Children.Add(new GeometryDrawing(null, pen, Geometry.Parse("M356,211.2h0.3")));
            group.Children.Add(new GeometryDrawing(null, pen, Geometry.Parse("M481,286.2v-150c0-47.1,0-70.7-14.7-85.4c-14.7-14.7-38.2-14.7-85.4-14.7H131c-47.1,0-70.7,0-85.4,14.7 C31,65.5,31,89,31,136.2v150c0,47.1,0,70.7,14.7,85.4s38.2,14.7,85.4,14.7h12.5c6.9,0,12.5,5.6,12.5,12.5v62.5v3.7 c0,8.9,10,14,17.2,8.7l110.2-80.2c6.6-4.8,14.5-7.3,22.6-7.3h75c47.1,0,70.7,0,85.4-14.7C481,356.9,481,333.3,481,286.2z")));
            // Scaling by 1/512 maps coordinates from 0 to 512 onto 0 to 1.
            group.Transform = new ScaleTransform(1d / 512d, 1d / 512d);
            var source = new DrawingImage(group);
            source.Freeze();
            return source;
        }
        catch
        {
            return null;
        }
    }
}
