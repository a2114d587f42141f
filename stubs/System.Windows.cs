// Stand-in for the Silverlight for Windows Phone value types System.Windows.Point and
// System.Windows.Size, which the phone SDK gives the app and this machine's .NET lacks.
namespace System.Windows
{
    public struct Point
    {
        public Point(double x, double y)
            : this()
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Size
    {
        public Size(double width, double height)
            : this()
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }

        // As in Silverlight: the empty size has negative infinite sides.
        public static Size Empty
        {
            get { return new Size(double.NegativeInfinity, double.NegativeInfinity); }
        }

        public bool IsEmpty
        {
            get { return Width < 0; }
        }
    }
}
