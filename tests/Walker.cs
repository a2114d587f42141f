/*
 * Simulates walking for tests: Walk steps the shared Latitude, Longitude and Time fields one
 * second at a time and sends each position to Watcher; Move and Deliver also work on their own.
 */
using System;
using System.Device.Location;
using MapSnapGPS2;

namespace MapSnapGPS2.Tests
{
    /// <summary>
    /// Walks with a GPS: one fix a second, from a second after it was made, delivered through the
    /// watcher as the phone delivers them.
    /// </summary>
    class Walker
    {
        public readonly GeoCoordinateWatcher Watcher = new GeoCoordinateWatcher();
        public double Latitude = -37.8;
        public double Longitude = 145.0;
        public DateTimeOffset Time = DateTimeOffset.Now;

        /// <summary>
        /// Walk(90, 3) moves three steps, advances Time three seconds and delivers three fixes;
        /// zero or negative seconds delivers none.
        /// </summary>
        public void Walk(double bearingDegrees, int seconds, double accuracy = 20, double metresPerSecond = 1.5)
        {
            for (int i = 0; i < seconds; i++)
            {
                Move(bearingDegrees, metresPerSecond);
                // Time advances before Deliver, so each fix carries its own step's timestamp.
                Time = Time.AddSeconds(1);
                Deliver(Fix(Latitude, Longitude, accuracy));
            }
        }

        public void Move(double bearingDegrees, double metres)
        {
            // The bearing is passed in radians, and the out arguments overwrite the current
            // position.
            StaticUtils.PointFromDistance(Latitude, Longitude, bearingDegrees * Math.PI / 180, metres, out Latitude, out Longitude);
        }

        public void Deliver(GeoCoordinate location)
        {
            Watcher.DeliverFix(new GeoPosition<GeoCoordinate>(Time, location));
        }

        public static GeoCoordinate Fix(double latitude, double longitude, double accuracy)
        {
            return new GeoCoordinate { Latitude = latitude, Longitude = longitude, Altitude = 40, HorizontalAccuracy = accuracy };
        }
    }
}
