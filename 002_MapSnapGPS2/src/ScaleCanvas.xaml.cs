/*
 * Shows an image zoomed and centred so that two given points fill the canvas, then draws a marker
 * line between them. The size handler keeps a clip rectangle matching the canvas so the enlarged
 * image stays inside it. SetSource builds a translate-then-scale transform and maps both points
 * through it to place the line.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MapSnapGPS2
{
    public partial class ScaleCanvas : UserControl
    {
        public ScaleCanvas()
        {
            InitializeComponent();
        }

        private void canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Reuses the existing clip geometry when there is one and creates it only otherwise.
            RectangleGeometry r = this.canvas.Clip as RectangleGeometry;
            if (r != null)
            {
                r.Rect = new Rect { Width = this.canvas.ActualWidth, Height = this.canvas.ActualHeight };
            }
            else
            {
                this.canvas.Clip = new RectangleGeometry { Rect = new Rect { Width = this.canvas.ActualWidth, Height = this.canvas.ActualHeight } };
            }
        }

        internal void SetSource(ImageSource _imageSource,
            Point point1,
            Point point2)
        {

            this.imageScalePreview.Source = _imageSource;
            double diffX = Math.Abs(point1.X - point2.X);
            double diffY = Math.Abs(point1.Y - point2.Y);


            Point pointMean = new Point((point1.X + point2.X) / 2, (point1.Y + point2.Y) / 2);

            double margin = 5;

            // For a 200x100 canvas and points (10,10) and (50,30): scaleY is 90/20=4.5 and scaleX
            // is 190/40=4.75, so Min picks 4.5. A zero difference gives infinity, so Min takes the
            // other axis.
            var scaleY = (this.canvas.Height - 2 * margin) / diffY;
            var scaleX = (this.canvas.Width - 2 * margin) / diffX;

            var scaleFactor = Math.Min(scaleY, scaleX);

            // The translation brings the midpoint to the canvas centre, and scaling about that
            // centre keeps it there, so this order matters.
            TranslateTransform t = new TranslateTransform { X = this.canvas.Width / 2 - pointMean.X, Y = this.canvas.Height / 2 - pointMean.Y };
            ScaleTransform s = new ScaleTransform { ScaleX = scaleFactor, ScaleY = scaleFactor, CenterX = this.canvas.Width / 2, CenterY = this.canvas.Height / 2 };
            TransformGroup newTransformGroup = new TransformGroup();
            newTransformGroup.Children.Add(t);
            newTransformGroup.Children.Add(s);
            this.imageScalePreview.RenderTransform = newTransformGroup;

            // Mapping the points through the image's transform puts the line over the same spots
            // on the zoomed image.
            lineGeometryMarker.StartPoint = this.imageScalePreview.RenderTransform.Transform(point1);
            lineGeometryMarker.EndPoint = this.imageScalePreview.RenderTransform.Transform(point2);
        }
    }
}
