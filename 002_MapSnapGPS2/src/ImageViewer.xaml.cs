/*
 * Holds two user controls for the map view. Scale turns pixels per metre and a zoom factor into a
 * scale bar whose length matches a rounded distance label, shown in metric or imperial units.
 * CrosshairCanvas clips its canvas to its own size and shifts a preview image so that a chosen
 * image point sits at the centre of the canvas.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using Microsoft.Phone.Controls;

namespace MapSnapGPS2
{
    public partial class Scale : UserControl
    {
        private double _pixelsPerMetre;
        /// <summary>
        /// Multiplies _pixelsPerMetre, so a zoom of 2 doubles the screen pixels per metre.
        /// </summary>
        private double _scaleFactor = 1;
        private bool _useMetric = true;

        public Scale()
        {
            InitializeComponent();
        }

        public double PixelsPerMetre
        {
            set
            {
                _pixelsPerMetre = value;
                this.CalculateScale();
            }
        }

        public double ScaleFactor
        {
            set
            {
                _scaleFactor = value;
                this.CalculateScale();
            }
        }

        /// <summary>
        /// Example: 300 px wide, 0.5 px per metre at zoom 2 gives 1 px per metre, so the control
        /// spans 300 m and asks GetNicestNumber for a value guided by 225 m. The bar is then set to
        /// that rounded distance times 1 px per metre.
        /// </summary>
        private void CalculateScale()
        {
            double actualWidth = this.ActualWidth;
            // Before layout, ActualWidth is 0, so nothing is computed until a SizeChanged event
            // calls this method again.
            if (actualWidth <= 0)
            {
                return;
            }
            double pixelsPerUnitLength = _pixelsPerMetre * _scaleFactor;

            double distance = actualWidth / pixelsPerUnitLength;

            double unadjustedDistance = distance;

            double desiredDistance = distance * .75;

            double nicestDistance;
            if (UseMetric)
            {
                nicestDistance = StaticUtils.GetNicestNumber(unadjustedDistance, desiredDistance);
            }
            else
            {
                double miles = DistanceConverter.ConvertDistance(unadjustedDistance, "metres", "miles");
                // Distances over one mile are rounded in miles and shorter ones in feet. Either
                // way the result is converted back to metres, so the width calculation below works
                // the same for both systems.
                if (miles > 1)
                {
                    double desiredMiles = DistanceConverter.ConvertDistance(desiredDistance, "metres", "miles");
                    double niceMiles = StaticUtils.GetNicestNumber(miles, desiredMiles);
                    nicestDistance = DistanceConverter.ConvertDistance(niceMiles, "miles", "metres");
                }
                else
                {
                    double feet = DistanceConverter.ConvertDistance(unadjustedDistance, "metres", "feet");
                    double desiredFeet = DistanceConverter.ConvertDistance(desiredDistance, "metres", "feet");
                    double niceFeet = StaticUtils.GetNicestNumber(feet, desiredFeet);
                    nicestDistance = DistanceConverter.ConvertDistance(niceFeet, "feet", "metres");
                }
            }

            if (UseMetric)
            {
                this.distanceLabel.Text = StaticUtils.GenerateDistanceStringMetric(nicestDistance);
            }
            else
            {
                this.distanceLabel.Text = StaticUtils.GenerateDistanceStringImperial(nicestDistance);
            }

            // Scaling the rounded distance back into pixels makes the bar length match the label
            // exactly.
            double proportionedWidth = nicestDistance * pixelsPerUnitLength;

            // Set width of the scale bar.
            this.scaleBorder.Width = proportionedWidth;
            this.LayoutRoot.Width = proportionedWidth;
        }

        private void scaleBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            CalculateScale();
        }

        public bool UseMetric
        {
            get
            {
                return _useMetric;
            }
            set
            {
                _useMetric = value;
                CalculateScale();
            }
        }
    }

    public partial class CrosshairCanvas : UserControl
    {
        public CrosshairCanvas()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Keeps the clip rectangle equal to the canvas size, so content is not drawn outside the
        /// canvas. An existing RectangleGeometry is updated in place rather than replaced.
        /// </summary>
        private void canvas_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            RectangleGeometry clip = this.canvas.Clip as RectangleGeometry;
            if (clip != null)
            {
                clip.Rect = new Rect(0, 0, this.canvas.ActualWidth, this.canvas.ActualHeight);
            }
            else
            {
                this.canvas.Clip = new RectangleGeometry()
                {
                    Rect = new Rect()
                    {
                        Width = this.canvas.ActualWidth,
                        Height = this.canvas.ActualHeight
                    }
                };
            }
        }

        /// <summary>
        /// Uses the canvas's set Width and Height, not its actual size. On a 200 × 200 canvas,
        /// point (350, 120) gives an offset of (−250, −20), which places that point at the centre
        /// (100, 100).
        /// </summary>
        internal void SetSource(ImageSource _imageSource, Point _selectedPoint)
        {
            imageMarkerPreview.Source = _imageSource;
            var transform = new System.Windows.Media.TranslateTransform()
            {
                X = this.canvas.Width / 2 - _selectedPoint.X,
                Y = this.canvas.Height / 2 - _selectedPoint.Y
            };
            imageMarkerPreview.RenderTransform = transform;
        }
    }
}
