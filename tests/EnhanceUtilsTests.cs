/*
 * Checks the library's level stretch and greyscale conversion on grey test bitmaps, building
 * expected pixels with Argb. The stretch tests look at the end values, alpha, the progress
 * reports, and pictures that must come back unchanged. The greyscale test compares each pixel with
 * a weighted sum of its channels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using ImageEnhancer;
using Xunit;

namespace MapSnapGPS2.Tests
{
    public class EnhanceUtilsTests
    {
        static int Argb(int alpha, int red, int green, int blue)
        {
            return (alpha << 24) | (red << 16) | (green << 8) | blue;
        }

        static WriteableBitmap GreyLevels(int darkest, int lightest)
        {
            var bitmap = new WriteableBitmap(100, 100);
            for (int i = 0; i < bitmap.Pixels.Length; i++)
            {
                // The grey value cycles through darkest..lightest. With 50 and 149 the period is
                // 100, so pixel 0 is 50 and pixel 99 is 149, the two extremes the first test
                // checks; with 128 and 128 the period is 1 and every pixel is 128.
                int grey = darkest + i % (lightest - darkest + 1);
                bitmap.Pixels[i] = Argb(0x40, grey, grey, grey);
            }
            return bitmap;
        }

        [Fact]
        public void LevelsAreStretchedToBlackAndWhite()
        {
            var bitmap = GreyLevels(50, 149);
            var progress = new List<int>();

            EnhanceUtils.EnhanceImage(ref bitmap, (done, total) => progress.Add(done));

            Assert.Equal(Argb(0xFF, 0, 0, 0), bitmap.Pixels[0]);
            Assert.Equal(Argb(0xFF, 255, 255, 255), bitmap.Pixels[99]);
            // The input alpha of 0x40 must come out as 0xFF on every pixel.
            Assert.All(bitmap.Pixels, p => Assert.Equal(0xFF, (p >> 24) & 0xFF));
            // The number of progress calls is held only loosely, from 9 to 11.
            Assert.InRange(progress.Count, 9, 11);
        }

        [Theory]
        [InlineData(0, 255)]
        [InlineData(128, 128)]
        public void FullRangeOrSingleGreyPictureIsLeftAsItWas(int darkest, int lightest)
        {
            var bitmap = GreyLevels(darkest, lightest);
            var before = bitmap.Pixels.ToArray();

            // A null progress callback must be accepted.
            EnhanceUtils.EnhanceImage(ref bitmap, null);

            Assert.Equal(before, bitmap.Pixels);
        }

        [Fact]
        public void BlackAndWhiteWeighsTheChannels()
        {
            var bitmap = new WriteableBitmap(2, 1);
            bitmap.Pixels[0] = Argb(0xFF, 200, 100, 50);
            bitmap.Pixels[1] = Argb(0x00, 0, 0, 255);

            EnhanceUtils.ToBlackAndWhite(ref bitmap);

            // The expected grey is 60 + 59 + 5.5 = 124.5, truncated to 124.
            int grey = (int)(0.3 * 200 + 0.59 * 100 + 0.11 * 50);
            Assert.Equal(Argb(0xFF, grey, grey, grey), bitmap.Pixels[0]);
            // Pure blue with alpha 0 gives 0.11 * 255 = 28.05, so 28 on each channel, and the
            // alpha becomes 0xFF.
            Assert.Equal(Argb(0xFF, 28, 28, 28), bitmap.Pixels[1]);
        }
    }
}
