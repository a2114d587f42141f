/*
 * Tests the Scaler's calibration from markers placed with SyntheticMap, which is turned 30 degrees
 * by default, using four fixed pixels. Markers at A and B calibrate the map, and D and C are then
 * checked by converting world to pixel and back. Further tests cover a marker that disagrees or
 * repeats being refused, an update being rolled back, calibration from one marker plus a scale
 * bar, the order of Scaled events, and the CRC.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using MapSnapGPS2;
using MapSnapGPS2.Localisation;
using Xunit;

namespace MapSnapGPS2.Tests
{
    public class ScalerTests
    {
        /// <summary>
        /// A is also SyntheticMap's default origin pixel, so a marker there lands on the map's
        /// reference coordinate.
        /// </summary>
        static readonly Point A = new Point(400, 1600);
        static readonly Point B = new Point(1600, 400);
        static readonly Point C = new Point(1500, 1500);
        static readonly Point D = new Point(700, 900);

        readonly SyntheticMap map = new SyntheticMap();
        readonly Scaler scaler = new Scaler(2000, 2000, "map.jpg", "hash");
        readonly List<string> scaledEvents = new List<string>();

        public ScalerTests()
        {
            // Each Scaled event is recorded as "scaled,wasScaled", so tests can assert the whole
            // sequence of changes.
            scaler.Scaled += (scaled, wasScaled) => scaledEvents.Add(scaled + "," + wasScaled);
        }

        void AddMarker(Point pixel)
        {
            string error;
            Assert.True(map.AddMarker(scaler, pixel, out error), error);
        }

        void AssertMapsBothWays(Point pixel)
        {
            double latitude, longitude;
            map.WorldAt(pixel, out latitude, out longitude);

            float x, y;
            Assert.True(scaler.GetMapLocation(latitude, longitude, out x, out y));
            // The pixel position may be off by one pixel either way, and the reverse conversion by
            // up to one metre.
            Assert.InRange(x, pixel.X - 1, pixel.X + 1);
            Assert.InRange(y, pixel.Y - 1, pixel.Y + 1);

            double foundLatitude, foundLongitude;
            Assert.True(scaler.GetWorldLocation((float)pixel.X, (float)pixel.Y, out foundLatitude, out foundLongitude));
            Assert.InRange(StaticUtils.MetresBetweenPoints(latitude, longitude, foundLatitude, foundLongitude), 0, 1);
        }

        [Fact]
        public void TwoMarkersCalibrateATurnedMap()
        {
            AddMarker(A);
            Assert.False(scaler.IsScaled);
            AddMarker(B);

            Assert.True(scaler.IsScaled);
            // Each added marker raises Scaled: after A the map is not yet scaled, after B it is,
            // and it was not scaled before either event.
            Assert.Equal(new[] { "False,False", "True,False" }, scaledEvents);
            // The recovered rotation must match SyntheticMap's 30 degrees to within 0.1 degree.
            Assert.InRange(scaler.RotationRadians * 180 / Math.PI, 29.9, 30.1);
            AssertMapsBothWays(D);
            AssertMapsBothWays(C);
        }

        [Fact]
        public void MarkerThatDisagreesIsRefusedAndCalibrationKept()
        {
            AddMarker(A);
            AddMarker(B);
            float x, y;
            double latitude, longitude;
            map.WorldAt(D, out latitude, out longitude);
            // D's pixel position is recorded before the refused marker so it can be compared
            // afterwards.
            scaler.GetMapLocation(latitude, longitude, out x, out y);

            var turnedFurther = new SyntheticMap { RotationDegrees = 45 };
            string error;
            // C taken from a map turned 45 degrees is 15 degrees off the current calibration, so
            // AddLocation refuses it.
            Assert.False(turnedFurther.AddMarker(scaler, C, out error));

            // Only the text before the format's first placeholder is compared, because the rest is
            // filled with numbers.
            Assert.StartsWith(Messages.AngularDeviationFormat.Substring(0, Messages.AngularDeviationFormat.IndexOf('{')), error);
            Assert.Equal(2, scaler.CalibrationPointCount);
            float xAfter, yAfter;
            scaler.GetMapLocation(latitude, longitude, out xAfter, out yAfter);
            Assert.Equal(x, xAfter);
            Assert.Equal(y, yAfter);
        }

        [Fact]
        public void DuplicateMarkersAreRefused()
        {
            AddMarker(A);
            double latitude, longitude;
            map.WorldAt(B, out latitude, out longitude);
            string error;

            // AddLocation takes x and y, then longitude before latitude. Here pixel A is paired
            // with B's coordinates, which is refused as a repeated map location.
            Assert.False(scaler.AddLocation((float)A.X, (float)A.Y, longitude, latitude, out error));
            Assert.Equal(Messages.DuplicateMapLocation, error);

            map.WorldAt(A, out latitude, out longitude);
            // Pixel B paired with A's coordinates is refused as a repeated world location, and the
            // point count stays 1.
            Assert.False(scaler.AddLocation((float)B.X, (float)B.Y, longitude, latitude, out error));
            Assert.Equal(Messages.DuplicateWorldLocation, error);
            Assert.Equal(1, scaler.CalibrationPointCount);

            AddMarker(B);
            // UpdateLocation takes the index, longitude, latitude, x and y; moving point 1 onto
            // A's coordinates is refused, and D must still map correctly afterwards.
            Assert.False(scaler.UpdateLocation(1, longitude, latitude, (float)B.X, (float)B.Y, out error));
            Assert.Equal(Messages.DuplicateWorldLocation, error);
            AssertMapsBothWays(D);
        }

        [Fact]
        public void UpdateThatBreaksConsistencyIsRolledBack()
        {
            AddMarker(A);
            AddMarker(B);
            AddMarker(C);
            double latitude, longitude, wrongLatitude, wrongLongitude;
            // Index 2 is the third marker, C.
            scaler.GetCalibrationPoint(2, out latitude, out longitude);
            new SyntheticMap { RotationDegrees = 45 }.WorldAt(C, out wrongLatitude, out wrongLongitude);

            string error;
            // Giving C the coordinates it would have on a 45-degree map breaks agreement with A
            // and B, so the update fails with a message and the old coordinates stay.
            Assert.False(scaler.UpdateLocation(2, wrongLongitude, wrongLatitude, (float)C.X, (float)C.Y, out error));

            Assert.NotNull(error);
            double keptLatitude, keptLongitude;
            scaler.GetCalibrationPoint(2, out keptLatitude, out keptLongitude);
            Assert.Equal(latitude, keptLatitude);
            Assert.Equal(longitude, keptLongitude);
            AssertMapsBothWays(D);
        }

        [Fact]
        public void OneMarkerAndAScaleGiveANorthUpMap()
        {
            // The map is north-up at 2 pixels per metre, so one marker plus a scale bar can fix
            // it.
            map.RotationDegrees = 0;
            map.PixelsPerMetre = 2;
            AddMarker(A);

            // The bar from (100,100) to (400,500) is sqrt(300² + 400²) = 500 pixels long; at 2
            // pixels per metre that is 250 metres, which agrees with the map.
            scaler.AddScale(new Point(100, 100), new Point(400, 500), 250);

            Assert.True(scaler.IsScaled);
            Assert.True(scaler.IsNorthOriented);
            AssertMapsBothWays(D);
            AssertMapsBothWays(C);

            scaler.RemoveScale();
            Assert.False(scaler.IsScaled);
            float x, y;
            // Once the scale is removed, one marker is not enough to place the map's reference
            // coordinate.
            Assert.False(scaler.GetMapLocation(map.Latitude, map.Longitude, out x, out y));
            // The third event, "False,True", means the map is now unscaled after having been
            // scaled.
            Assert.Equal(new[] { "False,False", "True,False", "False,True" }, scaledEvents);
        }

        [Fact]
        public void CrcIsTheStandardCrc32WhenInverted()
        {
            var bytes = System.Text.Encoding.ASCII.GetBytes("123456789");

            // Seeding with 0xFFFFFFFF and inverting the result gives the standard CRC-32 check
            // value for "123456789".
            Assert.Equal(0xCBF43926u, ~new CRCGenerator().GetCRC(bytes, 0xFFFFFFFFu));
        }
    }
}
