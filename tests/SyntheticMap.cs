using System;
using System.Windows;
using MapSnapGPS2;

namespace MapSnapGPS2.Tests
{
    /// <summary>
    /// A paper map photographed turned on the page: its north points RotationDegrees clockwise
    /// from the page's up, at PixelsPerMetre, and Origin is the pixel of (Latitude, Longitude).
    /// The true coordinates of any pixel are walked out from there with the geodesic.
    /// </summary>
    class SyntheticMap
    {
        public Point Origin = new Point(400, 1600);
        public double Latitude = -37.8;
        public double Longitude = 145.0;
        public double RotationDegrees = 30;
        public double PixelsPerMetre = 1;

        public void WorldAt(Point pixel, out double latitude, out double longitude)
        {
            double dx = pixel.X - Origin.X;
            double dyUp = Origin.Y - pixel.Y;
            double pageBearing = Math.Atan2(dx, dyUp);
            double metres = Math.Sqrt(dx * dx + dyUp * dyUp) / PixelsPerMetre;
            StaticUtils.PointFromDistance(Latitude, Longitude, pageBearing - RotationDegrees * Math.PI / 180,
                metres, out latitude, out longitude);
        }

        public bool AddMarker(Scaler scaler, Point pixel, out string errorMessage)
        {
            double latitude, longitude;
            WorldAt(pixel, out latitude, out longitude);
            return scaler.AddLocation((float)pixel.X, (float)pixel.Y, longitude, latitude, out errorMessage);
        }
    }
}
