using System.Windows.Controls;

namespace MapSnapGPS2
{
	/// <summary>
	/// <see cref="UserControl"/> showing an arrow rotated to a given angle,
	/// with its label kept upright.
	/// </summary>
	public partial class Orientation
	{

		#region Constructors

		public Orientation()
		{
			InitializeComponent();
		}

		#endregion

		#region Public Properties

		public double Rotation
		{
			get
			{
				return arrowRotation.Angle;
			}
			set
			{
				arrowRotation.Angle = value;
				// The counter-rotation cancels the arrow's angle, so the label stays upright.
				labelRotation.Angle = -value;
			}
		}


		#endregion
	}
}
