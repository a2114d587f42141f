using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;

namespace MapSnapGPS2
{
    public partial class LocationMarker : UserControl
    {
        /// <summary>
        /// Tracks the last applied stroke state so the Active setter can skip rebuilding the brush
        /// when nothing changes.
        /// </summary>
        private bool _active = true;
        private double accuracyPixels;
        private double scaleFactor;

        public LocationMarker()
        {
            InitializeComponent();
            // Starts with the plain circle; the heading arrow only shows once a caller turns it
            // on.
            ShowHeading = false;
        }

        public bool ShowHeading
        {
            set
            {
                arrow.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                circle.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
           }
        }

        /// <summary>
        /// Radius of the accuracy circle before scaling; changes animate, unlike ScaleFactor
        /// changes.
        /// </summary>
        public double AccuracyPixels
        {
            get { return accuracyPixels; }
            set
            {
                accuracyPixels = value;
                SetAccuracyCircleSize(true);
            }
        }

        /// <summary>
        /// Applied instantly, not animated, so the circle tracks zooming without lagging behind the
        /// map.
        /// </summary>
        public double ScaleFactor
        {
            get { return scaleFactor; }
            set
            {
                scaleFactor = value;
                SetAccuracyCircleSize(false);
            }
        }

        /// <summary>
        /// Diameter is radius times scale times 2, e.g. 15 px at scale 2 gives a 60 px circle.
        /// </summary>
        private void SetAccuracyCircleSize(bool animate)
        {
            // Calculate the new size.
            double size = accuracyPixels * scaleFactor * 2;

            // In some situations (e.g. the user zooms in at an extremely high rate), the scale factor and radius
            // get set by the main app to NaN or Infinity. That's not good, so ignore it.
            if (double.IsInfinity(size) || double.IsNaN(size)) return;

            // If nothing changed, stop.
            if (accuracy.Height == size) return;

            // From is read from the current size, so an animation that is still running restarts
            // from wherever it has reached.
            if (animate)
            {
                // We're useing a DoubleAnimation here so we don't get any weirdness with the letterbox setting of the Path objects. Animation fixes this.
                animateCircleAccuracyHeight.From = accuracy.Height;
                animateCircleAccuracyHeight.To = size;

                animateCircleAccuracyWidth.From = accuracy.Width;
                animateCircleAccuracyWidth.To = size;

                accuracyCircleAnimation.Begin();
            }
            else
            {
                accuracy.Width = size;
                accuracy.Height = size;
            }
        }

        /// <summary>
        /// The negative half-width margin keeps the circle's centre on the canvas origin, e.g. 60
        /// px wide gives a margin of -30.
        /// </summary>
        private void accuracy_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // When the accuracy ellipse size changes, we need to change its offset to ensure that it is always centered on the user's position.
            accuracy.Margin = new Thickness(-e.NewSize.Width / 2);
        }

        /// <summary>
        /// Inactive draws the arrow outline red, active draws it black; the circle is unaffected.
        /// </summary>
        public bool Active
        {
            set
            {
                if (value == _active) return;
                arrow.Stroke = new SolidColorBrush(value ? Colors.Black : Colors.Red);
                _active = value;
            }
        }
    }
}
