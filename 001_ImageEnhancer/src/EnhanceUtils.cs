/*
 * Auto-levels a bitmap and converts it to grayscale, working on packed 32-bit pixels with red,
 * green and blue in bits 16-23, 8-15 and 0-7. EnhanceImage builds one histogram shared by all
 * three channels, finds the darkest and lightest values whose counts pass a threshold tied to the
 * average bin count, and, when either end lies inside 0-255, stretches that span to the full range
 * in place. Both transforms write alpha as fully opaque.
 */
using System;
using System.Windows.Media.Imaging;

namespace ImageEnhancer
{
    public static class EnhanceUtils
    {
        /// <summary>
        /// Receives the current pixel index and the total pixel count, roughly every tenth of the
        /// pixels.
        /// </summary>
        public delegate void EnhanceProgress(int progress, int target);

        public static void EnhanceImage(ref WriteableBitmap bitmap, EnhanceProgress progress)
        {
            var levels = GetLevels(bitmap);
            // The threshold is 2 × average × 0.05, a tenth of the average bin count; a 100×100
            // image gives 30000 samples, average 117, so a value needs at least 12 samples to
            // count.
            int darkEnd, lightEnd;

            // A single-level picture has no range to stretch, so it is left as it is.
            if (ContainsEmptyEnds(levels, 5.0 / 100.0, out darkEnd, out lightEnd) && lightEnd > darkEnd)
                ChangeLevels(ref bitmap, darkEnd, lightEnd, progress);
        }

        private static long[] GetLevels(WriteableBitmap image)
        {
            var color = new long[256]; // counts the occurrences of each channel value 0-255

            // Each pixel adds three counts, so the bins sum to three times the pixel count.
            for (var i = 0; i < image.Pixels.Length; i++)
            {
                // The byte cast keeps only the low 8 bits after shifting, dropping alpha and the
                // other channels.
                var red = (byte)(image.Pixels[i] >> 16);
                var green = (byte)(image.Pixels[i] >> 8);
                var blue = (byte)(image.Pixels[i]);

                color[red]++;
                color[green]++;
                color[blue]++;
            }

            return color;
        }

        private static long GetAverageBrightness(long[] levels)
        {
            long total = 0;

            for (var i = 0; i < levels.Length; i++)
                total += levels[i];

            // Returns the mean count per histogram bin, truncated to a whole number.
            return (long)((double)total / levels.Length);
        }

        private static bool ContainsEmptyEnds(long[] levels,
            double fractionConsideredEmpty, 
            out int darkEnd, out int lightEnd)
        {
            var average = GetAverageBrightness(levels);

            darkEnd = -1;
            // Each scan stops at the first bin above the threshold; if none qualifies, both ends
            // stay -1 and the caller's lightEnd > darkEnd check skips the stretch.
            for (var i = 0; i < levels.Length && darkEnd == -1; i++)
                if (levels[i] > 2f * average * fractionConsideredEmpty)
                    darkEnd = i;

            lightEnd = -1;
            for (var i = levels.Length - 1; i >= 0 && lightEnd == -1; i--)
                if (levels[i] > 2f * average * fractionConsideredEmpty)
                    lightEnd = i;

            // True when at least one end of the range is sparse.
            return (darkEnd != 0 || lightEnd != levels.Length - 1);
        }

        private static void ChangeLevels(ref WriteableBitmap image, int blackPoint, int whitePoint, EnhanceProgress progress)
        {
            var total = image.PixelWidth * image.PixelHeight;

            // With black 20 and white 220 the factor is 1.275, so 120 maps to (120 - 20) × 1.275 =
            // 127.
            var scaleFactor = (float)255 / (whitePoint - blackPoint);

            for (var i = 0; i < image.Pixels.Length; i++)
            {
                if (i % Math.Max(1, total / 10) == 0 && progress != null)
                    progress(i, total);

                var pixel = image.Pixels[i];

                var red   = (byte)(pixel >> 16);
                var green = (byte)(pixel >> 8);
                var blue  = (byte)(pixel);

                // Max keeps values below the black point at 0 instead of going negative.
                var newRed   = (int)(scaleFactor * Math.Max(0, red   - blackPoint));
                var newGreen = (int)(scaleFactor * Math.Max(0, green - blackPoint));
                var newBlue  = (int)(scaleFactor * Math.Max(0, blue  - blackPoint));

                // Values above the white point scale past 255 and are capped here.
                var adjustedRed   = (byte)Math.Min(255, newRed);
                var adjustedGreen = (byte)Math.Min(255, newGreen);
                var adjustedBlue  = (byte)Math.Min(255, newBlue);

                image.Pixels[i] = unchecked((int)0xFF000000) | // transparancy
                                  (adjustedRed    << 16) |
                                  (adjustedGreen  << 8)  |
                                  (adjustedBlue);
            }
        }

        public static void ToBlackAndWhite(ref WriteableBitmap image)
        {
            for (var i = 0; i < image.Pixels.Length; i++)
            {
                var pixel = image.Pixels[i];

                var red = (byte)(pixel >> 16);
                var green = (byte)(pixel >> 8);
                var blue = (byte)(pixel);

                const double lumRed = 0.3;
                const double lumGreen = 0.59;
                const double lumBlue = 0.11;
                // The weights sum to 1.0, so gray stays within 0-255.
                var gray = (int)(lumRed * red + lumGreen * green + lumBlue * blue);

                image.Pixels[i] = unchecked((int)0xFF000000) | // transparancy
                                  (gray << 16) |
                                  (gray << 8) |
                                  (gray);
            }
        }
    }
}
