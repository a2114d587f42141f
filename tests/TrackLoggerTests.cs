/*
 * Drives TrackLogger with fixes that a Walker hands to the location watcher, then checks what is
 * logged, kept, saved and exported. The logger is built on the walker's watcher, raises ItemLogged
 * for each entry it records, and keeps a thinned LogEntries list. A gap is an entry at latitude
 * and longitude 0, expected after a jump or a long silence. The TrackLog file is deleted around
 * each test, and the collection runs these tests one at a time with the other storage tests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using MapSnapGPS2;
using Xunit;

namespace MapSnapGPS2.Tests
{
    [Collection(IsolatedStorageCollection.Name)]
    public class TrackLoggerTests : IDisposable
    {
        readonly Walker walker = new Walker();
        readonly TrackLogger logger;
        readonly List<TrackLogEntry> logged = new List<TrackLogEntry>();

        public TrackLoggerTests()
        {
            IsolatedStorageCollection.DeleteFiles("TrackLog");
            // Built on the walker's watcher, so every fix the walker delivers reaches this logger.
            logger = new TrackLogger(walker.Watcher);
            logger.ItemLogged += entry => logged.Add(entry);
        }

        public void Dispose()
        {
            logger.Dispose();
            IsolatedStorageCollection.DeleteFiles("TrackLog");
        }

        static bool IsGap(TrackLogEntry entry)
        {
            return entry.Latitude == 0 && entry.Longitude == 0;
        }

        [Fact]
        public void StraightWalkIsLoggedAndThinnedToItsEnds()
        {
            walker.Walk(0, 120);

            Assert.True(logged.Count > 3);
            var entries = logger.LogEntries.ToList();
            // A straight walk raises ItemLogged more than three times, yet LogEntries keeps only
            // the first and last entries.
            Assert.Equal(new[] { logged.First(), logged.Last() }, entries);
            // The two kept ends must be 120 to 180 metres apart.
            Assert.InRange(StaticUtils.MetresBetweenPoints(entries[0].Latitude, entries[0].Longitude,
                entries[1].Latitude, entries[1].Longitude), 120, 180);
        }

        [Fact]
        public void InaccurateAndUnknownFixesArePassedOver()
        {
            var clean = new Walker();
            // A second logger on its own walker, fed only good fixes, gives the reference log.
            var cleanLogger = new TrackLogger(clean.Watcher);
            clean.Walk(0, 120);
            // Switching on the logger that is already on must leave it handling each fix once.
            logger.Enabled = true;

            for (int i = 0; i < 120; i++)
            {
                walker.Walk(0, 1);
                walker.Time = walker.Time.AddMilliseconds(500);
                // After each good step, half a second later, come a fix 0.01 degree of longitude
                // east with 40 as its accuracy argument and then an unknown coordinate. Winding
                // the clock back keeps the good fixes on the same times as the reference walk.
                walker.Deliver(Walker.Fix(walker.Latitude, walker.Longitude + 0.01, 40));
                walker.Deliver(new System.Device.Location.GeoCoordinate());
                walker.Time = walker.Time.AddMilliseconds(-500);
            }

            // Equal logs show that the bad fixes left no trace and that each good fix was handled
            // once.
            Assert.Equal(cleanLogger.LogEntries, logger.LogEntries);
            cleanLogger.Dispose();
        }

        [Fact]
        public void StandingStillAddsNothing()
        {
            walker.Walk(0, 60);
            int count = logged.Count;

            for (int i = 0; i < 120; i++)
            {
                // Steps alternate east and west so the position dithers about one place, and no
                // entry may be logged.
                walker.Walk(i % 2 == 0 ? 90 : 270, 1, 20, 3);
            }

            Assert.Equal(count, logged.Count);
        }

        [Fact]
        public void JumpOrLongSilencePutsAGapBeforeTheNextPoint()
        {
            walker.Walk(0, 60);
            // A 2000 metre shift east between two walks must produce one gap, with the points
            // either side of it 1900 to 2200 metres apart.
            walker.Move(90, 2000);
            walker.Walk(0, 60);
            var afterJump = logger.LogEntries.ToList();

            // Six minutes without a fix, then a 100 metre shift, must produce a second gap, with
            // the points around it more than five minutes apart.
            walker.Time = walker.Time.AddMinutes(6);
            walker.Move(0, 100);
            walker.Walk(0, 60);
            var afterSilence = logger.LogEntries.ToList();

            int jumpGap = afterJump.FindIndex(IsGap);
            // The jump's gap must be neither the first nor the last entry.
            Assert.True(jumpGap > 0 && jumpGap < afterJump.Count - 1);
            Assert.InRange(StaticUtils.MetresBetweenPoints(afterJump[jumpGap - 1].Latitude, afterJump[jumpGap - 1].Longitude,
                afterJump[jumpGap + 1].Latitude, afterJump[jumpGap + 1].Longitude), 1900, 2200);
            Assert.Equal(1, afterJump.Count(IsGap));

            Assert.Equal(2, afterSilence.Count(IsGap));
            int silenceGap = afterSilence.FindLastIndex(IsGap);
            Assert.True(silenceGap < afterSilence.Count - 1);
            Assert.True(afterSilence[silenceGap + 1].UtcTime - afterSilence[silenceGap - 1].UtcTime > TimeSpan.FromMinutes(5));
        }

        [Fact]
        public void LogIsSavedLoadedAndCleared()
        {
            walker.Walk(0, 60);
            walker.Walk(90, 60);
            logger.Save();

            // A new logger on a fresh watcher finds the saved log when it is built.
            var reloaded = new TrackLogger(new System.Device.Location.GeoCoordinateWatcher());
            Assert.Equal(logger.LogEntries, reloaded.LogEntries);
            // Times are compared separately from the entries.
            Assert.Equal(logger.LogEntries.Select(e => e.UtcTime), reloaded.LogEntries.Select(e => e.UtcTime));

            reloaded.Clear();
            Assert.Empty(reloaded.LogEntries);
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Clear also removes the saved file.
                Assert.False(store.FileExists("TrackLog"));
            }
            reloaded.Dispose();
        }

        void WalkAStaircaseWithGaps()
        {
            // Sixty legs alternate north and east. Six minutes of silence follow legs 19, 39 and
            // 59, but only the first two are followed by fixes, which gives the two gaps the tests
            // expect.
            for (int step = 0; step < 60; step++)
            {
                walker.Walk(step % 2 == 0 ? 0 : 90, 30);
                if (step % 20 == 19)
                {
                    walker.Time = walker.Time.AddMinutes(6);
                }
            }
        }

        [Fact]
        public void DisplayKeepsFirstEntryGapsAndAboutTheAskedNumber()
        {
            WalkAStaircaseWithGaps();
            var all = logger.LogEntries.ToList();
            int gaps = all.Count(IsGap);
            Assert.Equal(2, gaps);
            Assert.True(all.Count > 60);

            // Asking for 20 entries must keep the first entry and every gap, with a size from 20
            // to 20 plus the gaps plus one; asking for the full count returns the whole log.
            var display = logger.GetLogForDisplay(20);

            Assert.Equal(all[0], display[0]);
            Assert.Equal(gaps, display.Count(IsGap));
            Assert.InRange(display.Count, 20, 20 + gaps + 1);
            Assert.Equal(all, logger.GetLogForDisplay(all.Count));
        }

        [Fact]
        public void GpxHasATrackPointPerEntryAndASegmentPerGap()
        {
            WalkAStaircaseWithGaps();
            var entries = logger.LogEntries.Where(e => !IsGap(e)).ToList();
            var culture = Thread.CurrentThread.CurrentCulture;
            // German formatting uses a decimal comma, yet the GPX must still parse with the
            // invariant culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            string gpx;
            try
            {
                gpx = logger.GetGPX();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            var document = XDocument.Parse(gpx);
            XNamespace ns = "http://www.topografix.com/GPX/1/0";
            // Three segments: the first one plus one after each of the two gaps.
            Assert.Equal(3, document.Descendants(ns + "trkseg").Count());
            var points = document.Descendants(ns + "trkpt").ToList();
            Assert.Equal(entries.Count, points.Count);
            for (int i = 0; i < points.Count; i++)
            {
                Assert.Equal(entries[i].Latitude, double.Parse((string)points[i].Attribute("lat"), CultureInfo.InvariantCulture));
                Assert.Equal(entries[i].Longitude, double.Parse((string)points[i].Attribute("lon"), CultureInfo.InvariantCulture));
                // Every track point must carry the elevation text 40.0.
                Assert.Equal("40.0", (string)points[i].Element(ns + "ele"));
            }
        }
    }
}
