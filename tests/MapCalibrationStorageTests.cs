/*
 * Round-trips map calibrations through isolated storage. A Scaler is calibrated with two markers
 * from SyntheticMap and saved with SaveData, then read back through MapCalibrationDataUtils by
 * file name, hash and picture size. The tests cover a save of points followed by a save with a
 * scale, finding a renamed map by its hash, refusing a truncated file, and trial mode keeping only
 * one map. Every .mcf file is deleted before and after each test, and the collection keeps these
 * tests from running alongside the other storage tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using MapSnapGPS2;
using Xunit;

namespace MapSnapGPS2.Tests
{
    [Collection(IsolatedStorageCollection.Name)]
    public class MapCalibrationStorageTests : IDisposable
    {
        readonly SyntheticMap map = new SyntheticMap();

        public MapCalibrationStorageTests()
        {
            IsolatedStorageCollection.DeleteFiles("*.mcf");
        }

        public void Dispose()
        {
            IsolatedStorageCollection.DeleteFiles("*.mcf");
        }

        /// <summary>
        /// Two markers far apart, one low-left and one high-right on the 2000 by 1500 picture; any
        /// refusal fails the test with the scaler's message.
        /// </summary>
        Scaler CalibratedScaler(string fileName, string hash)
        {
            var scaler = new Scaler(2000, 1500, fileName, hash);
            string error;
            Assert.True(map.AddMarker(scaler, new Point(400, 1200), out error), error);
            Assert.True(map.AddMarker(scaler, new Point(1600, 300), out error), error);
            return scaler;
        }

        static bool Load(string fileName, string hash, out List<PixelLocation> locations, out PixelScale scale)
        {
            // The size given here must match the one the scalers are built with, 2000 by 1500.
            return MapCalibrationDataUtils.GetCalibrationDataForMap(fileName, hash, 2000, 1500, out locations, out scale);
        }

        static void AssertSamePoints(Scaler scaler, List<PixelLocation> locations)
        {
            Assert.Equal(scaler.CalibrationPointCount, locations.Count);
            for (int i = 0; i < locations.Count; i++)
            {
                double latitude, longitude;
                float x, y;
                scaler.GetCalibrationPoint(i, out latitude, out longitude, out x, out y);
                // Each loaded location is compared with one built from the scaler's point at the
                // same index, so the order must survive the save.
                Assert.Equal(new PixelLocation(x, y, latitude, longitude), locations[i]);
            }
        }

        [Fact]
        public void CalibrationIsSavedAndFoundAgain()
        {
            var scaler = CalibratedScaler("map.jpg", "1111");
            scaler.SaveData();

            List<PixelLocation> locations;
            PixelScale scale;
            Assert.True(Load("map.jpg", "1111", out locations, out scale));
            AssertSamePoints(scaler, locations);
            // A calibration made from markers alone saves no scale, so the loaded scale is null.
            Assert.Null(scale);

            var scaled = new Scaler(2000, 1500, "map.jpg", "1111");
            // Saving the same name and hash again, with one point and a scale, replaces the first
            // save: the reload yields a single location plus both scale points and 250 metres.
            scaled.SetLocations(new List<PixelLocation>(locations.GetRange(0, 1)));
            scaled.AddScale(new Point(10, 20), new Point(310, 420), 250);
            scaled.SaveData();

            Assert.True(Load("map.jpg", "1111", out locations, out scale));
            Assert.Single(locations);
            Assert.Equal(new Point(10, 20), scale.point1);
            Assert.Equal(new Point(310, 420), scale.point2);
            Assert.Equal(250, scale.distanceMetres);
        }

        [Fact]
        public void MovedMapIsFoundByItsHash()
        {
            var scaler = CalibratedScaler("DCIM/old name.jpg", "2222");
            scaler.SaveData();

            List<PixelLocation> locations;
            PixelScale scale;
            // The lookup succeeds under a new name when the hash matches, and fails under that
            // name with a different hash.
            Assert.True(Load("new name.jpg", "2222", out locations, out scale));
            AssertSamePoints(scaler, locations);
            Assert.False(Load("new name.jpg", "3333", out locations, out scale));
        }

        [Fact]
        public void FileCutShortIsNotLoaded()
        {
            CalibratedScaler("map.jpg", "4444").SaveData();
            // The test opens the file by the name the save is expected to use: the base name, hash
            // and picture size joined as map_4444_2000x1500.mcf.
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var stream = store.OpenFile("map_4444_2000x1500.mcf", FileMode.Open))
            {
                // Dropping the last five bytes must make the load fail and leave locations null
                // rather than partly filled.
                stream.SetLength(stream.Length - 5);
            }

            List<PixelLocation> locations;
            PixelScale scale;
            Assert.False(Load("map.jpg", "4444", out locations, out scale));
            Assert.Null(locations);
        }

        [Fact]
        public void TrialKeepsOnlyTheLastMapsCalibration()
        {
            // The licence class shown always reports trial, and the test requires trial mode
            // first; saving the second map must then drop the first map's calibration.
            Assert.True(StaticUtils.TrialMode);
            CalibratedScaler("first.jpg", "5555").SaveData();
            CalibratedScaler("second.jpg", "6666").SaveData();

            List<PixelLocation> locations;
            PixelScale scale;
            Assert.False(Load("first.jpg", "5555", out locations, out scale));
            Assert.True(Load("second.jpg", "6666", out locations, out scale));
        }
    }
}
