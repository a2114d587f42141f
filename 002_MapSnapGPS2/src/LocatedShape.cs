/*
 * Groups a LocationMarker with a map point and optional bearing.
 */
using System.Windows;

namespace MapSnapGPS2
{
    public class LocatedShape
    {
        public LocationMarker Element;
        public Point MapLocation;
        public double? Bearing;
    }
}
