// Stand-in for the phone's location API (System.Device.Location): the GPS device is not on this
// machine, so the watcher hands its subscribers whatever fix DeliverFix is given, as the device
// would hand them each new reading.
namespace System.Device.Location
{
    public class GeoCoordinate
    {
        // A coordinate made without a position is unknown, as on the phone.
        public GeoCoordinate()
        {
            Latitude = double.NaN;
            Longitude = double.NaN;
            Altitude = double.NaN;
            HorizontalAccuracy = double.NaN;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public double HorizontalAccuracy { get; set; }

        public bool IsUnknown
        {
            get { return double.IsNaN(Latitude) || double.IsNaN(Longitude); }
        }
    }

    public class GeoPosition<T>
    {
        public GeoPosition(DateTimeOffset timestamp, T location)
        {
            Timestamp = timestamp;
            Location = location;
        }

        public DateTimeOffset Timestamp { get; private set; }
        public T Location { get; private set; }
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPositionChangedEventArgs(GeoPosition<T> position)
        {
            Position = position;
        }

        public GeoPosition<T> Position { get; private set; }
    }

    public class GeoCoordinateWatcher
    {
        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;

        public void DeliverFix(GeoPosition<GeoCoordinate> fix)
        {
            var handler = PositionChanged;
            if (handler != null)
            {
                handler(this, new GeoPositionChangedEventArgs<GeoCoordinate>(fix));
            }
        }
    }
}
