/*
 * Checks StaticUtils against fixed expected values: ellipsoid distance and course, the forward
 * geodesic, UTM grid references, and degrees-minutes-seconds text. It also checks compass course
 * names, metric and imperial distance text, GPS precision labels, round scale-bar lengths, unit
 * conversion and texture size halving. Tests that format numbers depend on the current culture, so
 * they set it for the call and restore it in finally.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using MapSnapGPS2;
using Xunit;

namespace MapSnapGPS2.Tests
{
    public class StaticUtilsTests
    {
        // Vincenty's published example: Flinders Peak to Buninyong.
        const double FlindersPeakLatitude = -(37 + 57 / 60.0 + 3.72030 / 3600);
        const double FlindersPeakLongitude = 144 + 25 / 60.0 + 29.52440 / 3600;
        const double BuninyongLatitude = -(37 + 39 / 60.0 + 10.15610 / 3600);
        const double BuninyongLongitude = 143 + 55 / 60.0 + 35.38390 / 3600;
        /// <summary>
        /// The distance is in metres, and the test allows one millimetre either way.
        /// </summary>
        const double Distance = 54972.271;
        /// <summary>
        /// The bearing is in degrees, and the test allows a hundredth of an arc second either way.
        /// </summary>
        const double InitialBearingDegrees = 306 + 52 / 60.0 + 5.37 / 3600;

        [Fact]
        public void DistanceAndCourseMatchVincentysExample()
        {
            double course;
            double metres = StaticUtils.MetresBetweenPoints(FlindersPeakLatitude, FlindersPeakLongitude,
                BuninyongLatitude, BuninyongLongitude, out course);

            Assert.InRange(metres, Distance - 0.001, Distance + 0.001);
            // The course comes back in radians; it is converted to degrees and passed through
            // UnfixAngleDegrees before being compared.
            Assert.InRange(StaticUtils.UnfixAngleDegrees(course * 180 / Math.PI), InitialBearingDegrees - 0.01 / 3600, InitialBearingDegrees + 0.01 / 3600);
        }

        [Fact]
        public void PointFromDistanceReachesBuninyong()
        {
            double latitude, longitude;
            // PointFromDistance takes the bearing in radians; walking the known distance along the
            // initial bearing must land within 1 cm of Buninyong.
            StaticUtils.PointFromDistance(FlindersPeakLatitude, FlindersPeakLongitude, InitialBearingDegrees * Math.PI / 180,
                Distance, out latitude, out longitude);

            Assert.InRange(StaticUtils.MetresBetweenPoints(latitude, longitude, BuninyongLatitude, BuninyongLongitude), 0, 0.01);
        }

        [Theory]
        [InlineData(48.85826, 2.2945, "31U 0448252 5411939")]
        [InlineData(-33.8568, 151.2153, "56H 0334901 6252289")]
        [InlineData(60.39299, 5.32415, "32V 0297477 6700830")]
        public void UtmGridReference(double latitude, double longitude, string expected)
        {
            // Each expected string is a zone number and band letter, then the easting padded to
            // seven digits, then the northing.
            Assert.Equal(expected, StaticUtils.GetUTM(latitude, longitude));
        }

        [Fact]
        public void DegreesMinutesSecondsAndCourse()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // The invariant culture makes the decimal separator a dot. Worked example: 0.1989
            // degrees is 11.934 minutes, so 11 minutes, and 0.934 * 60 gives 56.04 seconds.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal("-34°11'56.04\"", StaticUtils.ToDMS(-34.1989));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // 200 degrees falls in the SSW sector, and 355 degrees is named N.
            Assert.Equal("200° (SSW)", StaticUtils.GetCourseString(200));
            Assert.Equal("355° (N)", StaticUtils.GetCourseString(355));
            // A NaN course gives the text "unknown".
            Assert.Equal("unknown", StaticUtils.GetCourseString(double.NaN));
        }

        /// <summary>
        /// The unit prefix follows the size of the value: mm, cm, m, km or Mm. 5e9 metres gives
        /// N/A.
        /// </summary>
        [Theory]
        [InlineData(0.005, "5mm")]
        [InlineData(0.25, "25cm")]
        [InlineData(250, "250m")]
        [InlineData(2500, "2.5km")]
        [InlineData(2500000, "2.5Mm")]
        [InlineData(5e9, "N/A")]
        public void MetricDistanceText(double metres, string expected)
        {
            Assert.Equal(expected, StaticUtils.GenerateDistanceStringMetric(metres));
        }

        [Theory]
        [InlineData(2011.68, "1.25mi")]
        [InlineData(3.048, "10ft")]
        [InlineData(0.127, "5in")]
        public void ImperialDistanceText(double metres, string expected)
        {
            Assert.Equal(expected, StaticUtils.GenerateDistanceStringImperial(metres));
        }

        [Theory]
        [InlineData(1, "Ideal (1.0)")]
        [InlineData(2, "Excellent (2.0)")]
        [InlineData(5, "Good (5.0)")]
        [InlineData(10, "Moderate (10.0)")]
        [InlineData(20, "Fair (20.0)")]
        [InlineData(20.5f, "Poor (20.5)")]
        public void SignalText(float precision, string expected)
        {
            Assert.Equal(expected, StaticUtils.GetPrecisionString(precision));
        }

        [Theory]
        [InlineData(873, 600, 750)]
        [InlineData(873, 800, 850)]
        [InlineData(873, 850, 860)]
        [InlineData(873, 860, 870)]
        [InlineData(873, 870, 870)]
        public void ScaleBarLength(double upperBound, double lowerBound, double expected)
        {
            Assert.Equal(expected, StaticUtils.GetNicestNumber(upperBound, lowerBound), 9);
        }

        [Theory]
        [InlineData(1, "miles", "metres", 1609.344)]
        [InlineData(1, "miles", "feet", 5280)]
        [InlineData(1, "feet", "inches", 12)]
        [InlineData(1, "inches", "metres", 0.0254)]
        [InlineData(2.5, "kilometres", "metres", 2500)]
        [InlineData(3048, "metres", "kilometres", 3.048)]
        [InlineData(3048, "metres", "feet", 10000)]
        [InlineData(1, "yards", "metres", 0)]
        [InlineData(1, "metres", "yards", 0)]
        public void DistanceBetweenUnits(double value, string from, string to, double expected)
        {
            // The comparison is to 9 decimal places.
            Assert.Equal(expected, DistanceConverter.ConvertDistance(value, from, to), 9);
        }

        [Fact]
        public void TextureSizeIsHalvedUntilItFits()
        {
            // 5000 by 3000 is halved twice to 1250 by 750, since 2500 wide is halved again while
            // 2048 wide is kept; an Empty size stays empty.
            Assert.Equal(new Size(1250, 750), StaticUtils.GetTextureSize(new Size(5000, 3000)));
            Assert.Equal(new Size(2048, 1000), StaticUtils.GetTextureSize(new Size(2048, 1000)));
            Assert.True(StaticUtils.GetTextureSize(Size.Empty).IsEmpty);
        }
    }
}
