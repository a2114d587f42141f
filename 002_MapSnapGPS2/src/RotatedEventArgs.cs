/*
 * Event data carrying a rotation angle, set once and read-only afterwards.
 */
using System;

namespace MapSnapGPS2
{
	public class RotatedEventArgs : EventArgs
	{
		private double _angle;

		public double Angle
		{
			get { return _angle; }
		}

		public RotatedEventArgs(double angle)
		{
			_angle = angle;
		}
	}
}
