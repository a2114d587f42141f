// Stand-in for the Silverlight WriteableBitmap: only its pixel buffer, one packed ARGB int per
// pixel, row by row.
namespace System.Windows.Media.Imaging
{
    public class WriteableBitmap
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new int[pixelWidth * pixelHeight];
        }

        public int[] Pixels { get; private set; }
        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }
    }
}
