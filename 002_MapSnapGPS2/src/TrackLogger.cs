/*
 * Records a GPS track from a GeoCoordinateWatcher. Each position fix passes accuracy and
 * speed-jump filters, and the most accurate fix in each logging interval is kept. That fix is then
 * checked for excess speed, standing still, near-straight runs and time or distance gaps before it
 * is appended to an in-memory list and announced through ItemLogged. Break entries in the list
 * split the track into segments, which GetGPX writes as separate track segments and
 * GetLogForDisplay keeps when thinning. Save and Load keep the list and the last log time in
 * isolated storage in a binary layout; the constructor loads before subscribing to position
 * changes.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Device.Location;

namespace MapSnapGPS2
{
    class TrackLogger : IDisposable
    {
        /// <summary>
        /// Minimum seconds between logged entries; fixes arriving sooner only compete to become the
        /// best sample.
        /// </summary>
        private int logIntervalSeconds = 5;
        /// <summary>
        /// Time of the last entry added to the log, set at construction and replaced by Load; both
        /// the interval test and the time-gap test measure from it.
        /// </summary>
        private DateTime lastLog = DateTime.Now;
        private GeoCoordinateWatcher gps;
        private bool enabled = true;
        /// <summary>
        /// Latest sample that reached the interval stage, logged or not; it is the previous point
        /// for the next speed check and is compared with Empty to detect a fresh start.
        /// </summary>
        private TrackLogEntry lastPoint = TrackLogEntry.Empty;
        /// <summary>
        /// Logged entry that anchors the current straight run in SimplifyPath;
        /// simplificationHeading holds the heading between it and the point logged after it, in
        /// radians kept within 0 to 2π.
        /// </summary>
        private TrackLogEntry simplificationReference = TrackLogEntry.Empty;
        private double simplificationHeading;

        public delegate void PositionLoggedDelegate(TrackLogEntry entry);

        /// <summary>
        /// Backing delegate for ItemLogged, replaced as a whole on every subscribe or unsubscribe.
        /// </summary>
        private PositionLoggedDelegate itemLogged;
        public event PositionLoggedDelegate ItemLogged
        {
            // Builds the combined delegate from a snapshot and stores it only if the field still
            // holds that snapshot; if another thread changed it meanwhile the loop retries, so no
            // concurrent subscription is lost.
            add
            {
                PositionLoggedDelegate initial, newValue;
                do
                {
                    initial = itemLogged;
                    newValue = (PositionLoggedDelegate)Delegate.Combine(initial, value);
                } while ((object)initial != (object)System.Threading.Interlocked.CompareExchange(ref itemLogged, newValue, initial));
            }
            // Same compare-and-swap retry as add, removing the handler instead.
            remove
            {
                PositionLoggedDelegate initial, newValue;
                do
                {
                    initial = itemLogged;
                    newValue = (PositionLoggedDelegate)Delegate.Remove(initial, value);
                } while ((object)initial != (object)System.Threading.Interlocked.CompareExchange(ref itemLogged, newValue, initial));
            }
        }

        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                // Setting the value it already has changes nothing, so the handler is never
                // subscribed twice.
                if (enabled == value)
                    return;
                // Subscribing and unsubscribing follow the flag; the handler also checks it, so
                // fixes already in flight are ignored once disabled.
                enabled = value;
                if (gps != null)
                {
                    if (enabled)
                    {
                        gps.PositionChanged += new EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>>(gps_LocationChanged);
                    }
                    else
                    {
                        gps.PositionChanged -= new EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>>(gps_LocationChanged);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a break entry to the list and passes the same entry to listeners, so a drawn track
        /// can start a new line.
        /// </summary>
        private void AddDiscontinuity()
        {
            logEntries.Add(TrackLogEntry.Empty);
            if (itemLogged != null)
                itemLogged(TrackLogEntry.Empty);
        }

        /// <summary>
        /// Loads the saved log before subscribing, so the first fixes are judged against the
        /// restored entries and last log time.
        /// </summary>
        public TrackLogger(GeoCoordinateWatcher gps)
        {
            this.gps = gps;
            logEntries = new List<TrackLogEntry>();
            Load();
            gps.PositionChanged += new EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>>(gps_LocationChanged);
        }

        /// <summary>
        /// Finalizer path that runs Dispose's Close and unsubscribe when the object was not
        /// disposed explicitly.
        /// </summary>
        ~TrackLogger()
        {
            Dispose();
        }

        /// <summary>
        /// Errors from closing the writer are swallowed so the watcher is still unsubscribed and
        /// released.
        /// </summary>
        public void Close()
        {
            try
            {
                if (csvWriter != null)
                {
                    csvWriter.Close();
                }
            }
            catch { }
            if (gps != null)
            {
                gps.PositionChanged -= new EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>>(gps_LocationChanged);
                gps = null;
            }
        }

        /// <summary>
        /// Last raw fix that passed the accuracy test and the speed in km/h from the fix before it;
        /// both are updated even when a fix is rejected, so each fix is judged against its
        /// immediate predecessor.
        /// </summary>
        GeoPosition<GeoCoordinate> lastPointRaw = null;
        double lastRawSpeed = 0;

        DateTime lastPointTime = DateTime.Now;

        /// <summary>
        /// Most accurate fix seen since the last log; it, rather than the fix that ends the
        /// interval, becomes the logged point.
        /// </summary>
        GeoPosition<GeoCoordinate> bestSample = null;

        /// <summary>
        /// Runs the whole filtering pipeline under the list lock; any early return leaves the fix
        /// unlogged.
        /// </summary>
        public void gps_LocationChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            if (e.Position == null)
            {
                return;
            }
            GeoPosition<GeoCoordinate> point = e.Position;

            if (!enabled)
                return;
            lock (logEntries)
            {
                // throw out inaccurate points and sudden jumps
                if (point.Location.IsUnknown || point.Location.HorizontalAccuracy > Constants.AcceptableHorizontalAccuracyMetres)
                    return;

                // throw out sudden changes in speed (usually a sign that the fix was calculated from triangulation using a cell tower or something)
                double speed = GetSpeed(point, lastPointRaw);
                // Rejects a fix whose speed is zero or more than doubles or halves the last raw
                // speed. Example: last 10 km/h, new 25 km/h is rejected, but 25 becomes the
                // reference. The first fix has no predecessor (speed 0) and the second is compared
                // with 0, so at least three fixes arrive before one passes.
                if (speed == 0 || speed > 2 * lastRawSpeed || lastRawSpeed > 2 * speed)
                {
                    lastPointRaw = point;
                    lastRawSpeed = speed;
                    return;
                }

                lastPointRaw = point;
                lastRawSpeed = speed;

                // Seconds since the last entry was logged; until it reaches logIntervalSeconds
                // fixes only feed bestSample.
                double intervalSecs = (point.Timestamp - lastLog).TotalSeconds;

                // A lower HorizontalAccuracy value is a tighter fix, so the smaller one wins.
                if (bestSample == null || bestSample.Location.HorizontalAccuracy > point.Location.HorizontalAccuracy)
                {
                    bestSample = point;
                }
                if (intervalSecs < logIntervalSeconds)
                    return;

                // The interval is over: log the best sample and clear it so the next interval
                // starts fresh.
                point = bestSample;
                bestSample = null;

                TrackLogEntry previousPoint = lastPoint;
                var previousPointTime = lastPointTime;

                // Stored with UTC time for the log, while lastPointTime keeps the offset's clock
                // time for interval arithmetic.
                lastPoint = new TrackLogEntry(point.Location.Latitude, point.Location.Longitude,
                point.Location.Altitude, point.Timestamp.UtcDateTime);
                lastPointTime = point.Timestamp.DateTime;

                // The first sample after start, Clear or DeleteLastPoint only seeds lastPoint,
                // since no previous point exists for a speed check.
                if (previousPoint == TrackLogEntry.Empty)
                    return;

                if (logEntries.Count > 0)
                {
                    // Only fixes that are less than very accurate must pass the maximum speed test
                    // against the previous sample.
                    if (
                        (point.Location.HorizontalAccuracy > Constants.VeryAccurateHorizontalAccuracy)
                        && !SpeedOK(lastPoint, previousPoint, lastPointTime - previousPointTime))
                        return;

                    // Points within StandingStillDistanceMetres of the last entry add nothing and
                    // are dropped.
                    if (StandingStill(lastPoint))
                        return;
                }

                // Runs before the new point is appended, so it may remove the previous entry if
                // the track continues in nearly the same direction.
                SimplifyPath();

                // A long time or distance gap inserts a break entry before the new point.
                if (CheckForDiscontinuity(point))
                    AddDiscontinuity();

                logEntries.Add(lastPoint);

                // fire the event handler, if any
                if (itemLogged != null)
                    itemLogged(lastPoint);

                // Only a logged entry resets the interval clock.
                lastLog = point.Timestamp.DateTime;
            }
        }

        /// <summary>
        /// Reports a break when the time since the last log exceeds DiscontinuityTimeMinutes or
        /// when lastPoint is more than DiscontinuityDistance from the last entry.
        /// </summary>
        private bool CheckForDiscontinuity(GeoPosition<GeoCoordinate> newPosition)
        {
            if (logEntries.Count == 0)
                return false;

            // Entries at zero latitude and longitude are read as breaks by GetGPX and
            // GetLogForDisplay, so no break is reported right after one.
            if (logEntries[logEntries.Count - 1].Latitude == 0 && logEntries[logEntries.Count - 1].Longitude == 0)
                return false;

            // check for discontinuities
            if ((newPosition.Timestamp - lastLog).TotalMinutes > Constants.DiscontinuityTimeMinutes ||
                (logEntries.Count > 0 &&
               StaticUtils.MetresBetweenPoints(lastPoint.Latitude, lastPoint.Longitude,
                logEntries[logEntries.Count - 1].Latitude, logEntries[logEntries.Count - 1].Longitude) > Constants.DiscontinuityDistance))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only forgets the previous sample, so the next one merely seeds again; entries already in
        /// the list stay.
        /// </summary>
        public void DeleteLastPoint()
        {
            lastPoint = TrackLogEntry.Empty;
        }

        /// <summary>
        /// Yields the stored entries in logging order, break entries included.
        /// </summary>
        public IEnumerable<TrackLogEntry> LogEntries
        {
            get
            {
                foreach (TrackLogEntry entry in logEntries)
                {
                    yield return entry;
                }
            }
        }

        /// <summary>
        /// Thins a copy of the log to about the requested number of points, taken under the lock so
        /// logging can continue meanwhile.
        /// </summary>
        public List<TrackLogEntry> GetLogForDisplay(int points)
        {
            List<TrackLogEntry> display;
            lock (logEntries)
            {
                display = logEntries.GetRange(0, logEntries.Count);
            }

            if (display.Count <= points) // anything under the maximum number of points is OK to display as is
            {
                return display;
            }

            // Fraction of entries to keep, e.g. 100 of 1000 gives 0.1.
            float maxRatio = points / (float)display.Count;

            List<TrackLogEntry> list = new List<TrackLogEntry>();

            for (int i = 0; i < display.Count; i++)
            {
                if (i == 0)
                {
                    list.Add(display[i]); // always add the first one
                }
                else
                {
                    float ratio = (float)list.Count / (float)i;
                    // Skips an entry while the kept share is at or above the target. With 0.1:
                    // index 10 gives 1/10 and is skipped, index 11 gives 1/11 and is kept, then
                    // index 21, roughly every tenth. Break entries are always kept, so the result
                    // can exceed points by the number of breaks.
                    if (ratio >= maxRatio && !(display[i].Latitude == 0 && display[i].Longitude == 0))
                        continue;

                    list.Add(display[i]);
                }
            }
            return list;
        }

        /// <summary>
        /// Drops the middle of nearly collinear points by comparing the heading from the reference
        /// to the new point with the heading stored when the reference was set.
        /// </summary>
        private void SimplifyPath()
        {
            // Heading in radians from latitude and longitude differences, same formula as
            // simplificationHeading, so the two are comparable.
            double heading = Math.PI / 2.0 - Math.Atan2(simplificationReference.Longitude - lastPoint.Longitude, simplificationReference.Latitude - lastPoint.Latitude);

            double distance = StaticUtils.MetresBetweenPoints(simplificationReference.Latitude, simplificationReference.Longitude,
                lastPoint.Latitude, lastPoint.Longitude);

            // Angular tolerance that shrinks with distance: half of SimplificationErrorMetres seen
            // from that range, capped at SimplificationErrorRadians. Example: if that half were 10
            // m, at 100 m alpha is atan2(10, 100) ≈ 0.0997 rad.
            double alpha = Math.Min(Constants.SimplificationErrorRadians,
                   Math.Atan2((double)(Constants.SimplificationErrorMetres / 2f), distance));

            double diff = StaticUtils.UnfixAngleRadians(heading - simplificationHeading);

            // Turns a difference past π into the smaller angle the other way round the circle.
            if (diff > Math.PI)// try going the other way
                diff = 2 * Math.PI - diff;

            // Within tolerance, the last entry lies on the straight run and is removed; otherwise
            // the run ends and a new reference is chosen below.
            if (diff < alpha)
                logEntries.RemoveAt(logEntries.Count - 1);
            else
                simplificationReference = TrackLogEntry.Empty;

            // The new reference is the last remaining entry, and its heading points towards the
            // point about to be added.
            if (simplificationReference == TrackLogEntry.Empty && logEntries.Count >= 1)
            {
                simplificationReference = logEntries[logEntries.Count - 1];
                simplificationHeading = Math.PI / 2.0 - Math.Atan2(simplificationReference.Longitude - lastPoint.Longitude, simplificationReference.Latitude - lastPoint.Latitude);

                // Wraps the heading into 0 to 2π so differences with later headings stay in range.
                if (simplificationHeading < 0)
                    simplificationHeading += 2 * Math.PI;
                else
                    if (simplificationHeading > 2 * Math.PI)
                        simplificationHeading -= 2 * Math.PI;
            }
        }

        /// <summary>
        /// False when the km/h speed between the two points over the interval exceeds
        /// MaximumAcceptableSpeed.
        /// </summary>
        private static bool SpeedOK(TrackLogEntry point1, TrackLogEntry point2, TimeSpan interval)
        {
            double speed = GetSpeed(point1, point2, interval);
            if (speed > Constants.MaximumAcceptableSpeed)
                return false;
            return true;
        }

        /// <summary>
        /// Returns 0 when either fix is missing, which the raw speed filter treats as a reason to
        /// reject.
        /// </summary>
        private static double GetSpeed(GeoPosition<GeoCoordinate> point1, GeoPosition<GeoCoordinate> point2)
        {
            if (point1 == null || point2 == null)
                return 0;

            TimeSpan timeSpan = point1.Timestamp - point2.Timestamp;

            return GetSpeed(point1.Location.Latitude, point1.Location.Longitude, point1.Location.Altitude,
                 point2.Location.Latitude, point2.Location.Longitude, point2.Location.Altitude, timeSpan);
        }

        /// <summary>
        /// Speed in km/h from the 3D straight-line distance in metres.
        /// </summary>
        private static double GetSpeed(double lat1, double long1, double alt1,
            double lat2, double long2, double alt2, TimeSpan interval)
        {
            double distance = StaticUtils.MetresBetweenPoints(lat1, long1, lat2, long2);

            // Combines the surface distance with the altitude difference by Pythagoras.
            distance = Math.Sqrt(Math.Pow((double)distance, 2.0) + Math.Pow(alt1 - alt2, 2.0));

            // Metres over (1000 × hours) gives km/h; e.g. 100 m in 10 s is 100 / (1000 × 10/3600)
            // = 36 km/h.
            double speed = distance / (1000 * interval.TotalHours);

            return speed;
        }

        private static double GetSpeed(TrackLogEntry point1, TrackLogEntry point2, TimeSpan interval)
        {
            return GetSpeed(point1.Latitude, point1.Longitude, point1.Altitude,
                point2.Latitude, point2.Longitude, point2.Altitude, interval);
        }

        /// <summary>
        /// True when the point is closer than StandingStillDistanceMetres to the last logged entry;
        /// false on an empty log.
        /// </summary>
        private bool StandingStill(TrackLogEntry point)
        {
            if (logEntries.Count == 0)
                return false;
            TrackLogEntry last = logEntries[logEntries.Count - 1];
            double dist = StaticUtils.MetresBetweenPoints(last.Latitude, last.Longitude, point.Latitude, point.Longitude);

            if (dist < Constants.StandingStillDistanceMetres)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a GPX document from a locked copy of the log, one track point per entry, with
        /// formatting in the invariant culture so decimals use a dot.
        /// </summary>
        public string GetGPX()
        {
            List<TrackLogEntry> displayLog;
            lock (logEntries)
            {
                displayLog = logEntries.GetRange(0, logEntries.Count);
            }

            // convert the list of strings to a GPX track
            // example: <trkpt lat="54.036" lon="-0.2004"> <ele>93</ele> <time>2007-06-14T08:34:00Z</time> </trkpt>
            string gpxTrackLine = "          <trkpt lat=\"{0}\" lon=\"{1}\"><time>{2:s}Z</time><ele>{3:F1}</ele></trkpt>\r\n";

            // Header opening the track and its first segment; the footer appended after the loop
            // closes them.
            string gpx = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
@"<gpx xmlns=""http://www.topografix.com/GPX/1/0""
  version=""1.0"" creator=""MapSnapGPS""
  xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
  xsi:schemaLocation=""http://www.topografix.com/GPX/1/1 http://www.topografix.com/GPX/1/1/gpx.xsd"">
    <url><![CDATA[http://social.zune.net/redirect?type=phoneApp&id=APP_ID_PLACEHOLDER]]></url>
    <urlname>MapSnap GPS for Windows Phone 7 - free trial available</urlname>
    <trk>
        <trkseg>
";
            foreach (TrackLogEntry entry in displayLog)
            {
                // A break entry closes the current segment and opens a new one.
                if (entry.Latitude == 0 && entry.Longitude == 0)
                {
                    gpx += "      </trkseg>\r\n        <trkseg>\r\n";
                }
                else
                {
                    gpx += String.Format(CultureInfo.InvariantCulture,
                                                    gpxTrackLine,
                                                    entry.Latitude,
                                                    entry.Longitude,
                                                    entry.UtcTime,
                                                    entry.Altitude);
                }
            }

            gpx += "      </trkseg>\r\n    </trk>\r\n</gpx>";

            return gpx;
        }

        /// <summary>
        /// Calls to this method are compiled only when DEBUG or FAKETRACKLOGFORSCREENSHOT is
        /// defined.
        /// </summary>
        [System.Diagnostics.Conditional("FAKETRACKLOGFORSCREENSHOT")]
        [System.Diagnostics.Conditional("DEBUG")]
        void LoadFakeTrackLog()
        {
            string str = @"145.7535707957581,-37.35673964364821,0 145.7533387964282,-37.35834255530309,0 145.7513222181207,-37.35809667242775,0 145.7482976703041,-37.35834422629404,0 145.7457386705974,-37.359084706936,0 145.7434125008217,-37.36031819501138,0 145.7422496684684,-37.36173626499292,0 145.7424054099191,-37.36364713526515,0 145.7404670311543,-37.3652502369947,0 145.738528560164,-37.36673000113439,0 145.736977993173,-37.36882604907645,0 145.7361254655866,-37.3711685071175,0 145.736126238176,-37.37406557689903,0 145.7368250894393,-37.37683926926944,0 145.7375239669379,-37.37948971670579,0 145.7391536852361,-37.38177018829325,0 145.7403178851867,-37.38349599025363,0 145.74194768479,-37.38534502216344,0 145.7435770600532,-37.38583785952347,0 145.7455934719646,-37.38423463543611,0 145.7465237107695,-37.38263166085035,0 145.7486965621141,-37.38398733659285,0 145.7505578152667,-37.38263068021072,0 ";

            logEntries.Clear();

            // NOTE: This is in long,lat format, not lat,long!
            foreach (string line in str.Split(new char[] { ' ' }))
            {
                if (line.Length > 0)
                {
                    string[] parts = line.Split(new char[] { ',' });
                    if (parts.Length == 3)
                    {
                        // Swaps the first two fields into latitude, longitude order; these points
                        // carry no time.
                        logEntries.Add(new TrackLogEntry(
                            double.Parse(parts[1], CultureInfo.InvariantCulture),
                            double.Parse(parts[0], CultureInfo.InvariantCulture),
                            double.Parse(parts[2], CultureInfo.InvariantCulture),
                            DateTime.MinValue)
                            );
                    }
                }
            }

            lastLog = new DateTime(2009, 1, 21);// the date doesn't matter
        }

        List<TrackLogEntry> logEntries;
        StreamWriter csvWriter;
        string fileName = "TrackLog";

        /// <summary>
        /// Closes and unsubscribes, then disposes the writer and skips finalization since cleanup
        /// is done.
        /// </summary>
        public void Dispose()
        {
            Close();

            if (csvWriter != null)
                csvWriter.Dispose();

            GC.SuppressFinalize(this);
        }

        // NOTE: DateTime.Ticks is 64 bits
        internal void Save()
        {
            // dont overwrite good data with nothing ;)
            if (logEntries.Count == 0)
                return;

            // Binary layout: a 'B' flag, the last log time as Int64 ticks, then per entry
            // latitude, longitude and altitude as doubles followed by the UTC time as Int64 ticks.
            // FileMode.Create replaces any earlier file.
            using (IsolatedStorageFile file = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(fileName, FileMode.Create, FileAccess.Write, file))
                {
                    BinaryWriter writer = new BinaryWriter(stream);

                    // Locked so the handler cannot change the list while it is written.
                    lock (logEntries)
                    {
                        // flag indicating binary format
                        writer.Write('B');

                        writer.Write(lastLog.Ticks);

                        foreach (TrackLogEntry entry in logEntries)
                        {
                            writer.Write(entry.Latitude);
                            writer.Write(entry.Longitude);
                            writer.Write(entry.Altitude);
                            writer.Write(entry.UtcTime.Ticks);
                        }
                    }

                    writer.Flush();
                    writer.Close();
                }
            }
        }

        /// <summary>
        /// Replaces the in-memory list with the saved file, if one exists and is not empty.
        /// </summary>
        internal void Load()
        {
            using (IsolatedStorageFile file = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!file.FileExists(fileName))
                    return;

                using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream(fileName, FileMode.Open, FileAccess.Read, file))
                {
                    if (stream.Length == 0)
                        return;

                    using (BinaryReader reader = new BinaryReader(stream))
                    {
                        // Only a leading 'B' is consumed; without it the first byte is part of the
                        // last log time.
                        char binary = (char)reader.PeekChar();

                        if (binary == 'B')
                            reader.ReadChar();

                        lock (logEntries)
                        {
                            logEntries.Clear();

                            // Last log time is read before the entries in both layouts.
                            lastLog = new DateTime(reader.ReadInt64());

                            while (stream.Position < stream.Length)
                            {
                                // Without the flag each entry is three doubles and gets
                                // DateTime.MinValue as its time.
                                if (binary != 'B')
                                {
                                    logEntries.Add(new TrackLogEntry(
                                        reader.ReadDouble(),
                                        reader.ReadDouble(),
                                        reader.ReadDouble(), DateTime.MinValue));
                                }
                                else
                                {
                                    logEntries.Add(new TrackLogEntry(
                                        reader.ReadDouble(),
                                        reader.ReadDouble(),
                                        reader.ReadDouble(),
                                        new DateTime(reader.ReadInt64())));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resets the filter and simplification state, empties the list and deletes the saved file,
        /// all under the lock so a fix cannot be logged halfway through.
        /// </summary>
        internal void Clear()
        {
            lock (logEntries)
            {
                lastPoint = TrackLogEntry.Empty;
                lastPointRaw = null;
                lastRawSpeed = 0;
                bestSample = null;
                simplificationReference = TrackLogEntry.Empty;
                logEntries.Clear();
                using (IsolatedStorageFile file = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (file.FileExists(fileName))
                    {
                        file.DeleteFile(fileName);
                    }
                }
            }
        }
    }
}
