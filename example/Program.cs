/*
 * Reads a PNG or JPEG, converts it into a bitmap of packed ARGB ints, and runs the library's level
 * stretch over it. It writes the result as a PNG, and when a third path is given it also turns the
 * stretched bitmap grey and writes that. The image libraries lay out each pixel as four bytes in
 * the order red, green, blue, alpha, while the bitmap holds one int per pixel, so reading and
 * writing pack and unpack in mirror order.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using ImageEnhancer;
using StbImageSharp;
using StbImageWriteSharp;
using ReadComponents = StbImageSharp.ColorComponents;
using WriteComponents = StbImageWriteSharp.ColorComponents;

namespace ImageEnhancerExample
{
    /// <summary>
    /// Stretches the levels of a picture with the ImageEnhancer library, and optionally turns it grey.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Both the input path and the first output path are required; without them the program
            // returns exit code 1 before opening any file.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ImageEnhancerExample <picture.png|jpg> <enhanced.png> [grey.png]");
                return 1;
            }

            WriteableBitmap bitmap;
            using (var input = File.OpenRead(args[0]))
            {
                // Asking for four components makes Data four bytes per pixel whatever the file
                // holds, which the 4 * i indexing below relies on.
                var picture = ImageResult.FromStream(input, ReadComponents.RedGreenBlueAlpha);
                bitmap = new WriteableBitmap(picture.Width, picture.Height);
                for (int i = 0; i < bitmap.Pixels.Length; i++)
                {
                    // Alpha goes into bits 24-31, red into 16-23, green into 8-15 and blue into
                    // 0-7; for example, bytes 200, 100, 50, 255 become 0xFFC86432.
                    bitmap.Pixels[i] = (picture.Data[4 * i + 3] << 24) | (picture.Data[4 * i] << 16)
                        | (picture.Data[4 * i + 1] << 8) | picture.Data[4 * i + 2];
                }
            }

            // The callback prints an integer percentage, so done 3 of total 10 prints 30%; ref
            // lets EnhanceImage hand back a different bitmap.
            EnhanceUtils.EnhanceImage(ref bitmap, (done, total) => Console.WriteLine("{0}%", 100 * done / total));
            Write(bitmap, args[1]);

            if (args.Length > 2)
            {
                // Greying works on the already stretched bitmap, not on the picture as read.
                EnhanceUtils.ToBlackAndWhite(ref bitmap);
                Write(bitmap, args[2]);
            }
            return 0;
        }

        static void Write(WriteableBitmap bitmap, string fileName)
        {
            var data = new byte[4 * bitmap.Pixels.Length];
            for (int i = 0; i < bitmap.Pixels.Length; i++)
            {
                int pixel = bitmap.Pixels[i];
                // The cast to byte keeps only the low eight bits, so each shift picks out one
                // channel; the sign bits that alpha brings down with it are dropped the same way.
                data[4 * i] = (byte)(pixel >> 16);
                data[4 * i + 1] = (byte)(pixel >> 8);
                data[4 * i + 2] = (byte)pixel;
                data[4 * i + 3] = (byte)(pixel >> 24);
            }
            using (var output = File.Create(fileName))
            {
                new ImageWriter().WritePng(data, bitmap.PixelWidth, bitmap.PixelHeight, WriteComponents.RedGreenBlueAlpha, output);
            }
            Console.WriteLine("wrote {0}", fileName);
        }
    }
}
