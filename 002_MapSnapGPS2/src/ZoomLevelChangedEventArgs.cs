/*
 * Event data carrying a new scale value, set in the constructor and exposed only through a
 * read-only property.
 */
using System;

namespace MapSnapGPS2
{
    public class ZoomLevelChangedEventArgs : EventArgs
    {
        private double _newScale;

        public double NewScale
        {
            get { return _newScale; }
        }

        public ZoomLevelChangedEventArgs(double newScale)
        {
            _newScale = newScale;
        }
    }
}
