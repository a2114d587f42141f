/*
 * Holds one track-log point (latitude, longitude, altitude and UTC time) with an all-zero Empty
 * value and equality that compares position only.
 */
using System;

namespace MapSnapGPS2
{
    public struct TrackLogEntry
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public DateTime UtcTime;

        public TrackLogEntry(double latitude, double longitude, double altitude, 
            DateTime utcTime)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
            UtcTime = utcTime;
        }

        /// <summary>
        /// Builds a new entry on every read; because equality ignores time, any entry at 0,0,0
        /// compares equal to it whatever its UtcTime.
        /// </summary>
        public static TrackLogEntry Empty
        {
            get { return new TrackLogEntry(0, 0, 0, DateTime.MinValue); }
        }

        /// <summary>
        /// Compares the three coordinates by exact double equality, so two fixes at the same place
        /// but different times are equal; != below is its exact negation.
        /// </summary>
        public static bool operator ==(TrackLogEntry e1, TrackLogEntry e2)
        {
            return e1.Altitude == e2.Altitude && e1.Latitude == e2.Latitude &&
                e1.Longitude == e2.Longitude;
        }

        public static bool operator !=(TrackLogEntry e1, TrackLogEntry e2)
        {
            return e1.Altitude != e2.Altitude || e1.Latitude != e2.Latitude ||
                e1.Longitude != e2.Longitude;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return this == Empty;
            }

            if (obj.GetType() != typeof(TrackLogEntry))
            {
                return false;
            }

            TrackLogEntry e = (TrackLogEntry)obj;
            return e == this;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
