/*
 * Shows the map image in a clipped canvas and lets the user place or edit up to two calibration
 * markers and a two-ended scale. Tapping the zoomed-out map, or pressing a marker or scale button,
 * zooms the image in by 2 and shows crosshairs; accepting the crosshairs turns their position into
 * image pixel coordinates. Marker mode hands that point to EditMarker through
 * PhoneApplicationService state. Scale mode first stores one endpoint in scalePoint1 and hands
 * both endpoints to EditScale on the second accept. The zoom and pan state is saved in
 * OnNavigatingFrom and restored in OnNavigatedTo, and guidance text changes run as a fade-out then
 * fade-in chain.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace MapSnapGPS2
{
    public partial class Calibration : PhoneApplicationPage
    {
        /// <summary>
        /// Set by AnimateZoomIn and cleared by FitImageOnScreen or before leaving for an edit page;
        /// it gates map taps, panning, the back key and the scale button.
        /// </summary>
        bool zoomedIn;
        /// <summary>
        /// Null while placing a new marker from a map tap; 0 or 1 while editing an existing marker
        /// chosen from the application bar.
        /// </summary>
        int? currentCalibrationPointIndex;
        /// <summary>
        /// The text the guidance popup should end up showing; each fade's Completed handler
        /// compares it with the shown text to decide whether another fade is needed.
        /// </summary>
        string desiredGuidanceText = "";
        /// <summary>
        /// Modal flag set by the scale button; while true, accepting the crosshairs collects scale
        /// endpoints instead of opening the marker editor.
        /// </summary>
        bool editScale;
        /// <summary>
        /// First accepted scale endpoint in image pixel coordinates; null until the first endpoint
        /// of the current scale edit is accepted.
        /// </summary>
        Point? scalePoint1;
        /// <summary>
        /// One-shot request, set after a deletion, to reposition the markers once the zoom-out
        /// animation has finished and the image transform holds its final values.
        /// </summary>
        bool placeMarkersOnAnimationComplete;
        /// <summary>
        /// Stops repeated Loaded events from subscribing _scaler_Scaled more than once.
        /// </summary>
        bool scalerEventHandlerAttached;
        /// <summary>
        /// Set once a back flip starts, so later back presses are ignored.
        /// </summary>
        bool flippingBack;

        public Calibration()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Keeps a clip rectangle the size of the canvas, so the image zoomed by 2 is cut off at
        /// the canvas edges. An existing RectangleGeometry is reused and only its Rect is replaced.
        /// </summary>
        private void canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (canvas.Clip is RectangleGeometry)
            {
                (canvas.Clip as RectangleGeometry).Rect = new Rect()
                {
                    Width = canvas.ActualWidth,
                    Height = canvas.ActualHeight,
                };
            }
            else
            {
                // No rectangle clip is set yet, so one is created.
                canvas.Clip = new RectangleGeometry()
                {
                    Rect = new Rect()
                    {
                        Width = canvas.ActualWidth,
                        Height = canvas.ActualHeight,
                    },
                };
            }
        }

        /// <summary>
        /// A tap on the zoomed-out map starts a new marker. The tap point is read relative to the
        /// image, which is the coordinate space AnimateZoomIn expects. Taps are ignored while
        /// zoomed in or once two calibration points exist.
        /// </summary>
        private void image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (zoomedIn) return;
            if (App.Scaler.CalibrationPointCount >= 2) return;

            Point mouseDownPoint = e.GetPosition(image);
            // A null index makes the crosshairs show the tick instead of edit, and the guidance
            // text speak of a new marker.
            currentCalibrationPointIndex = null;
            SetCrosshairButtonStates();
            AnimateZoomIn(mouseDownPoint, false);
            ShowZoomedGuidanceText();
        }

        /// <summary>
        /// The crosshair translate is relative to the canvas, so half its size puts the crosshairs
        /// at the centre.
        /// </summary>
        private void CentreCrosshairs()
        {
            this.crosshairs.crosshairsTranslateTransform.X = canvas.ActualWidth / 2;
            this.crosshairs.crosshairsTranslateTransform.Y = canvas.ActualHeight / 2;
        }

        /// <summary>
        /// Zooms to 2x and pans so that the image point centre lands at the canvas centre. The
        /// translation is chosen so that centre*2 + d equals half the canvas size. For example,
        /// with a 480x800 canvas and centre (100,300): dx = 240-200 = 40 and dy = 400-600 = -200.
        /// </summary>
        private void AnimateZoomIn(Point centre, bool animateCrosshairs)
        {
            double scaleFactor = 2.0;
            double dx = (canvas.ActualWidth / 2) - centre.X*scaleFactor;
            double dy = (canvas.ActualHeight / 2) - centre.Y*scaleFactor;

            animateZoomX.From = imageScaleTransform.ScaleX;
            animateZoomX.To = scaleFactor;
            animateZoomY.From = imageScaleTransform.ScaleY;
            animateZoomY.To = scaleFactor;
            animateMoveX.From = imageTranslateTransform.X;
            animateMoveX.To = dx;
            animateMoveY.From = imageTranslateTransform.Y;
            animateMoveY.To = dy;

            // The same storyboard also runs the marker opacity animations, so From and To are both
            // set to 0 to keep the markers hidden while zoomed in.
            this.marker1.Opacity = 0;
            this.marker2.Opacity = 0;
            this.animateMarker1Opacity.From = 0;
            this.animateMarker1Opacity.To = 0;
            this.animateMarker2Opacity.From = 0;
            this.animateMarker2Opacity.To = 0;

            this.scaleTranslateAnimation.Begin();

            // When true, the crosshairs slide from where they are to the centre, as when
            // re-zooming on a dragged position or an existing point. When false, they jump there.
            if (animateCrosshairs)
            {
                this.crosshairs.animateCrosshairsMoveX.From = this.crosshairs.crosshairsTranslateTransform.X;
                this.crosshairs.animateCrosshairsMoveX.To = canvas.ActualWidth / 2;
                this.crosshairs.animateCrosshairsMoveY.From = this.crosshairs.crosshairsTranslateTransform.Y;
                this.crosshairs.animateCrosshairsMoveY.To = canvas.ActualHeight / 2;
                this.crosshairs.crosshairsTranslateAnimation.Begin();
            }
            else
            {
                CentreCrosshairs();
            }
            // The crosshairs fade in only when a previous fit-to-screen left them fully
            // transparent.
            if (this.crosshairs.Opacity == 0.0)
            {
                this.crosshairs.Visibility = Visibility.Visible;
                this.crosshairs.animateCrosshairsOpacity.From = 0;
                this.crosshairs.animateCrosshairsOpacity.To = 1;
                this.crosshairs.crosshairsOpacityAnimation.Begin();
            }
            zoomedIn = true;
        }

        /// <summary>
        /// Fits the whole image in the canvas using the smaller of the two axis ratios, then
        /// centres it along the axis that has room to spare. For example, a 480x800 canvas and a
        /// 1000x1000 image give xScale 0.48 and yScale 0.8, so scale is 0.48, and the unused height
        /// is 800-480 = 320, giving dy = 160.
        /// </summary>
        private void FitImageOnScreen(bool animate=false)
        {
            zoomedIn = false;
            currentCalibrationPointIndex = null;
            double xScale = this.canvas.ActualWidth / App.Image.PixelWidth;
            double yScale = this.canvas.ActualHeight / App.Image.PixelHeight;
            double scale = Math.Min(xScale, yScale);
            double dx, dy;
            // The axis with the larger ratio is the one left with unused space after scaling by
            // the smaller ratio.
            if (xScale > yScale)
            {
                double unusedHorizontalSpace = this.canvas.ActualWidth - ((double)App.Image.PixelWidth) * scale;
                dx = unusedHorizontalSpace / 2;
                dy = 0;
            }
            else
            {
                double unusedVerticalSpace = this.canvas.ActualHeight - ((double)App.Image.PixelHeight) * scale;
                dx = 0;
                dy = unusedVerticalSpace / 2;
            }

            // Without animation, the final transform and opacities are set at once; this is used
            // on Loaded and just before navigating away.
            if (!animate)
            {
                this.imageScaleTransform.ScaleX = scale;
                this.imageScaleTransform.ScaleY = scale;
                this.imageTranslateTransform.X = dx;
                this.imageTranslateTransform.Y = dy;

                this.marker1.Opacity = 1;
                this.marker2.Opacity = 1;
                this.crosshairs.Opacity = 0;
            }
            else
            {
                animateZoomX.From = imageScaleTransform.ScaleX;
                animateZoomX.To = scale;
                animateZoomY.From = imageScaleTransform.ScaleY;
                animateZoomY.To = scale;
                animateMoveX.From = imageTranslateTransform.X;
                animateMoveX.To = dx;
                animateMoveY.From = imageTranslateTransform.Y;
                animateMoveY.To = dy;

                // The markers fade back in as the image shrinks, and the crosshairs fade out from
                // whatever opacity they have now.
                this.animateMarker1Opacity.From = 0;
                this.animateMarker1Opacity.To = 1;
                this.animateMarker2Opacity.From = 0;
                this.animateMarker2Opacity.To = 1;
                crosshairs.animateCrosshairsOpacity.From = crosshairs.Opacity;
                crosshairs.animateCrosshairsOpacity.To = 0;

                this.scaleTranslateAnimation.Begin();
                crosshairs.crosshairsOpacityAnimation.Begin();
            }
        }

        /// <summary>
        /// Maps the crosshair translate offset through the crosshairs-to-image transform, undoing
        /// the current zoom and pan. This gives the image pixel coordinates that are stored for the
        /// edit pages and for the state restore.
        /// </summary>
        private Point GetCrosshairCentreInImageCoordinates()
        {
            // GET ADJUSTED Point
            Point startPoint = new Point(this.crosshairs.crosshairsTranslateTransform.X, this.crosshairs.crosshairsTranslateTransform.Y);
            Point adjustedPoint = crosshairs.TransformToVisual(image).Transform(startPoint);
            return adjustedPoint;
        }

        /// <summary>
        /// Zooms out and leaves scale mode without changing any marker or the scale.
        /// </summary>
        private void crosshairs_TargetCancelled(object sender, EventArgs e)
        {
            FitImageOnScreen(true);
            editScale = false;
        }

        /// <summary>
        /// In marker mode, stores the index and the point and flips to EditMarker. In scale mode, a
        /// first accept stores scalePoint1. The view then moves to the existing second endpoint
        /// when an explicit scale exists; otherwise it zooms out to ask for a tap. A later accept
        /// sends both endpoints to EditScale.
        /// </summary>
        private void crosshairs_TargetAccepted(object sender, EventArgs e)
        {
            // GET ADJUSTED Point
            Point adjustedPoint = GetCrosshairCentreInImageCoordinates();

            Point? scalePoint2 = null;

            // nagivate to edit placemark page
            if (!editScale)
            {
                PhoneApplicationService.Current.State["EditMarker_MarkerCalibrationPointIndex"] = this.currentCalibrationPointIndex;
                PhoneApplicationService.Current.State["EditMarker_MarkerSelectedPoint"] = adjustedPoint;
                // Cleared before the flip so that OnNavigatingFrom saves a zoomed-out state.
                zoomedIn = false;
                FlipOutTo(new Uri("/EditMarker.xaml", UriKind.Relative));
            }
            else
            {
                if (scalePoint1 == null)
                {
                    this.scalePoint1 = adjustedPoint;
                    SetCrosshairButtonStates();
                    ShowZoomedGuidanceText();
                }
                else
                {
                    scalePoint2 = adjustedPoint;
                }
                if (scalePoint2 != null)
                {
                    // we're editing the scale, and at the second point (or we
                    // have a scalePoint1 and are editing the other one))
                    // go to the edit scale page
                    PhoneApplicationService.Current.State["EditScale_ScalePoint1"] = this.scalePoint1;
                    // scalePoint2 is nullable here but known to be set, so it is stored as a plain
                    // Point.
                    PhoneApplicationService.Current.State["EditScale_ScalePoint2"] = (Point)scalePoint2;
                    zoomedIn = false;
                    FlipOutTo(new Uri("/EditScale.xaml", UriKind.Relative));
                    // These resets run right away, before the flip animation ends and navigation
                    // starts, so OnNavigatingFrom saves a cleared scalePoint1.
                    scalePoint1 = null;
                    scalePoint2 = null;
                    editScale = false;
                }
                else if (App.Scaler.HasExplicitScale)
                {
                    // we're editing the current scale, so return to that position
                    // and go through another edit cycle
                    ZoomToCurrentScalePoint();
                }
                else
                {
                    // this is the first one, so zoom back out and prompt for the second one
                    FitImageOnScreen(true);
                    this.SetGuidanceText("Tap on the map to select the second scale endpoint");
                }
            }
        }

        /// <summary>
        /// After a crosshair drag ends, the view re-zooms around the image point the crosshairs
        /// were dragged to, bringing that point back to the canvas centre.
        /// </summary>
        private void crosshairs_TargetMoveCompleted(object sender, EventArgs e)
        {
            Point adjustedPoint = GetCrosshairCentreInImageCoordinates();
            AnimateZoomIn(adjustedPoint, true);
            CentreCrosshairs();
        }

        /// <summary>
        /// Clamps a requested crosshair position, given in canvas coordinates, to the image
        /// rectangle. It converts the position to image coordinates, limits X to 0..ActualWidth and
        /// Y to 0..ActualHeight, then maps it back with the inverse transform. For example, a point
        /// that maps to image x = -20 is moved to x = 0.
        /// </summary>
        private void crosshairs_BoundsCheck(Point requestedOffset, out Point checkedOffset)
        {
            GeneralTransform adjust = this.canvas.TransformToVisual(image);
            Point imageOffsetPoint = adjust.Transform(requestedOffset);
            if (imageOffsetPoint.X < 0)
            {
                imageOffsetPoint.X = 0;
            }
            else if (imageOffsetPoint.X > image.ActualWidth)
            {
                imageOffsetPoint.X = image.ActualWidth;
            }
            if (imageOffsetPoint.Y < 0)
            {
                imageOffsetPoint.Y = 0;
            }
            else if (imageOffsetPoint.Y > image.ActualHeight)
            {
                imageOffsetPoint.Y = image.ActualHeight;
            }
            checkedOffset = adjust.Inverse.Transform(imageOffsetPoint);
        }

        /// <summary>
        /// Restores the fields saved by OnNavigatingFrom. The index key is written on every
        /// departure, even when its value is null, so ContainsKey is true from the second visit on.
        /// The view re-zooms around the saved crosshair point only if it was zoomed in.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            if (PhoneApplicationService.Current.State.ContainsKey("Calibration_CurrentCalibrationPointIndex"))
            {
                // A stored null, or a value that is not an int, yields null through the as cast.
                this.currentCalibrationPointIndex = PhoneApplicationService.Current.State["Calibration_CurrentCalibrationPointIndex"] as Nullable<int>;
                this.zoomedIn = (bool)PhoneApplicationService.Current.State["Calibration_ZoomState"];
                this.scalePoint1 = PhoneApplicationService.Current.State["Calibration_ScalePoint1"] as Nullable<Point>;
                Point centre = (Point)PhoneApplicationService.Current.State["Calibration_CrosshairCentre"];
                this.SetCrosshairButtonStates();
                if (zoomedIn)
                {
                    this.AnimateZoomIn(centre, true);
                }
            }

            FlipIn();
        }

        /// <summary>
        /// Edit is offered when an existing marker or an existing explicit scale is being edited.
        /// The tick is hidden only in scale mode before the first endpoint has been accepted.
        /// </summary>
        private void SetCrosshairButtonStates()
        {
            this.crosshairs.IsEdit = currentCalibrationPointIndex != null || (editScale && App.Scaler.HasExplicitScale);
            this.crosshairs.ShowTick = !editScale || scalePoint1 != null;
        }

        /// <summary>
        /// Reacts only when the scaler changes from not scaled to scaled; the message depends on
        /// how many calibration points exist.
        /// </summary>
        void _scaler_Scaled(bool scaled, bool wasScaled)
        {
            if (scaled && !wasScaled)
            {
                if (App.Scaler.CalibrationPointCount == 1 && App.Scaler.HasExplicitScale)
                {
                    MessageBox.Show(Localisation.Messages.MapCannotBeOriented, Localisation.Messages.MapCalibration, MessageBoxButton.OK);
                }
                else if (App.Scaler.CalibrationPointCount == 2)
                {
                    MessageBox.Show(Localisation.Messages.MapFullyCalibrated, Localisation.Messages.MapCalibration, MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// Saves the zoom flag, the marker index, the first scale endpoint and the crosshair point
        /// in image coordinates for OnNavigatedTo. The Scaled handler is unsubscribed only when the
        /// target URI contains MainPage.xaml.
        /// </summary>
        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            PhoneApplicationService.Current.State["Calibration_CurrentCalibrationPointIndex"] = this.currentCalibrationPointIndex;
            PhoneApplicationService.Current.State["Calibration_ZoomState"] = this.zoomedIn;
            PhoneApplicationService.Current.State["Calibration_ScalePoint1"] = this.scalePoint1;
            PhoneApplicationService.Current.State["Calibration_CrosshairCentre"] = this.GetCrosshairCentreInImageCoordinates();
            if (e.Uri.ToString().IndexOf("MainPage.xaml") != -1)
            {
                scalerEventHandlerAttached = true;
                App.Scaler.Scaled -= _scaler_Scaled;
            }
        }

        /// <summary>
        /// The image must be fitted before PlaceMarkers, because marker positions are mapped
        /// through the image's current transform; a restored zoomed-in view skips the fit.
        /// </summary>
        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.image.Source == null)
            {
                this.image.Source = App.Image;
            }
            if (!zoomedIn)
            {
                FitImageOnScreen();
            }
            PlaceMarkers();
            if (!scalerEventHandlerAttached)
            {
                App.Scaler.Scaled += _scaler_Scaled;
                scalerEventHandlerAttached = true;
            }
            ShowOverviewGuidanceText();

            SetButtonStates();
        }

        /// <summary>
        /// Chooses the prompt from the marker count and whether an explicit scale exists; two or
        /// more markers fall through to the last branch.
        /// </summary>
        private void ShowOverviewGuidanceText()
        {
            if (App.Scaler.CalibrationPointCount == 0 && !App.Scaler.HasExplicitScale)
            {
                SetGuidanceText("Tap map to add a marker, or press the \"scale\" button to add a scale");
            }
            else if (App.Scaler.CalibrationPointCount == 0 && App.Scaler.HasExplicitScale)
            {
                SetGuidanceText("Tap map to add a marker, or press the \"scale\" button to edit the scale");
            }
            else if (App.Scaler.CalibrationPointCount == 1 && App.Scaler.HasExplicitScale)
            {
                SetGuidanceText("Press \"1\" to edit marker #1, tap map to add a marker, or press the \"scale\" button to edit the scale");
            }
            else if (App.Scaler.CalibrationPointCount == 1 && !App.Scaler.HasExplicitScale)
            {
                SetGuidanceText("Press \"1\" to edit marker #1, tap map to add a marker, or press the \"scale\" button to add a scale");
            }
            else
            {
                SetGuidanceText("Press \"1\" or \"2\" to edit the existing markers");
            }
        }

        /// <summary>
        /// The tick or edit wording follows the same conditions SetCrosshairButtonStates uses to
        /// show those buttons.
        /// </summary>
        private void ShowZoomedGuidanceText()
        {
            if (editScale)
            {
                if (scalePoint1 == null)
                {
                    SetGuidanceText("Drag to move this end of the scale, then tap the \"next\" arrow to edit the other end");
                }
                else
                {
                    SetGuidanceText(string.Format("Drag to move this end of the scale, then tap {0} when done",
                        App.Scaler.HasExplicitScale ? "\"edit\"" : "the tick"));
                }
            }
            else
            {
                SetGuidanceText(string.Format("Drag the marker to the desired location, then tap {0} when done",
                    currentCalibrationPointIndex != null ? "\"edit\"" : "the tick"));
            }
        }

        /// <summary>
        /// Reads each calibration point's image pixel position and maps it through the
        /// image-to-canvas transform into a TranslateTransform on its marker. Markers without a
        /// calibration point are collapsed. The positions match only the current zoom, so this is
        /// called after fitting the image.
        /// </summary>
        private void PlaceMarkers()
        {
            double latitude, longitude;
            Single x, y;
            var canvasToImage = this.image.TransformToVisual(this.canvas);
            if (App.Scaler.CalibrationPointCount >= 1)
            {
                this.marker1.Visibility = System.Windows.Visibility.Visible;
                App.Scaler.GetCalibrationPoint(0, out latitude, out longitude, out x, out y);
                var pointInCanvasCoordinates = canvasToImage.Transform(new Point(x, y));
                this.marker1.RenderTransform = new TranslateTransform()
                {
                    X = pointInCanvasCoordinates.X,
                    Y = pointInCanvasCoordinates.Y,
                };
            }
            else
            {
                this.marker1.Visibility = System.Windows.Visibility.Collapsed;
            }
            if (App.Scaler.CalibrationPointCount >= 2)
            {
                this.marker2.Visibility = System.Windows.Visibility.Visible;
                App.Scaler.GetCalibrationPoint(1, out latitude, out longitude, out x, out y);
                var pointInCanvasCoordinates = canvasToImage.Transform(new Point(x, y));
                this.marker2.RenderTransform = new TranslateTransform()
                {
                    X = pointInCanvasCoordinates.X,
                    Y = pointInCanvasCoordinates.Y,
                };
            }
            else
            {
                this.marker2.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        private void applicationBarButtonMarker1_Click(object sender, EventArgs e)
        {
            if (App.Scaler.CalibrationPointCount >= 1)
            {
                currentCalibrationPointIndex = 0;
                SetCrosshairButtonStates();
                ShowZoomedGuidanceText();
                ZoomToCurrentCalibrationPoint();
            }
            else
            {
                MessageBox.Show("Marker 1 does not exist");
            }
        }

        /// <summary>
        /// Needs a non-null index; Value throws InvalidOperationException on null.
        /// </summary>
        private void ZoomToCurrentCalibrationPoint()
        {
            double latitude, longitude;
            Single x, y;
            App.Scaler.GetCalibrationPoint(currentCalibrationPointIndex.Value, out latitude, out longitude, out x, out y);
            AnimateZoomIn(new Point(x, y), true);
        }

        /// <summary>
        /// Shows endpoint 1 until the first endpoint is accepted, then endpoint 2.
        /// </summary>
        private void ZoomToCurrentScalePoint()
        {
            if (scalePoint1 == null)
            {
                AnimateZoomIn(App.Scaler.GetScaleEndPoint(1), true);
            }
            else
            {
                AnimateZoomIn(App.Scaler.GetScaleEndPoint(2), true);
            }
        }

        private void applicationBarButtonMarker2_Click(object sender, EventArgs e)
        {
            if (App.Scaler.CalibrationPointCount >= 1)
            {
                crosshairs.ShowTick = true;
                currentCalibrationPointIndex = 1;
                SetCrosshairButtonStates();
                ShowZoomedGuidanceText();
                ZoomToCurrentCalibrationPoint();
            }
            else
            {
                MessageBox.Show("Marker 2 does not exist");
            }
        }

        /// <summary>
        /// Fades text changes in two phases. While the popup is visible and the text differs, it
        /// fades from 0.5 to 0. The Completed handler then sees the mismatch and calls again; with
        /// the opacity now 0, the new text is set and faded from 0 to 0.5. An empty string while
        /// hidden leaves the popup hidden.
        /// </summary>
        private void SetGuidanceText(string text)
        {
            desiredGuidanceText = text;

            if (canvasPopupGuidance.Opacity != 0.0)
            {
                if (guidanceText.Text == desiredGuidanceText) return;
                animateGuidanceTextOpacity.From = 0.5;
                animateGuidanceTextOpacity.To = 0;
                guidanceShowAnimation.Begin();
            }
            else
            {
                if (text != "")
                {
                    guidanceText.Text = text;
                    animateGuidanceTextOpacity.From = 0;
                    animateGuidanceTextOpacity.To = 0.5;
                    guidanceShowAnimation.Begin();
                }
            }
        }

        /// <summary>
        /// Runs the next phase of the chain whenever the shown text is still not the desired text.
        /// </summary>
        private void guidanceShowAnimation_Completed(object sender, EventArgs e)
        {
            if (desiredGuidanceText != guidanceText.Text)
            {
                SetGuidanceText(desiredGuidanceText);
            }
        }

        /// <summary>
        /// With fewer than two markers, this enters scale mode. It zooms to endpoint 1 of an
        /// existing explicit scale, or otherwise asks for a tap on the map. With two markers, a
        /// scale is not needed: when zoomed out a message says so, and when zoomed in the button
        /// just zooms out.
        /// </summary>
        private void applicationBarButtonScale_Click(object sender, EventArgs e)
        {
            if (App.Scaler.CalibrationPointCount < 2)
            {
                // scale not fully specified, set modal state for scale editing
                this.editScale = true;
                this.scalePoint1 = null;
                this.SetCrosshairButtonStates();

                if (App.Scaler.HasExplicitScale)
                {
                    ZoomToCurrentScalePoint();
                    ShowZoomedGuidanceText();
                }
                else
                {
                    SetGuidanceText("Tap on the map to select the first scale endpoint");
                    this.scalePoint1 = null;
                }
            }
            else if (zoomedIn == false)
            {
                MessageBox.Show(String.Format(Localisation.Messages.ScaleNotNeededFormat, App.Scaler.CalibrationPointCount), Localisation.Messages.ScaleNotNeeded, MessageBoxButton.OK);
            }
            else
            {
                FitImageOnScreen(true);
            }
        }

        /// <summary>
        /// Pans only while zoomed in, doubling the deltas to match the 2x zoom. It then finds the
        /// image point under the canvas centre. If that point is off the image, the translation is
        /// pulled back by twice the overshoot. For example, a point at image x = -15 moves the
        /// translation by -30, which brings the point to x = 0.
        /// </summary>
        private void image_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            if (zoomedIn == false)
            {
                return;
            }
            imageTranslateTransform.X += e.DeltaManipulation.Translation.X*2;
            imageTranslateTransform.Y += e.DeltaManipulation.Translation.Y*2;
            Point topLeft = canvas.TransformToVisual(image).Transform(
                new Point(canvas.ActualWidth / 2, canvas.ActualHeight / 2));
            if (topLeft.X < 0)
            {
                imageTranslateTransform.X += (2*topLeft.X);
            }
            else if (topLeft.X > image.ActualWidth)
            {
                imageTranslateTransform.X += (2*(topLeft.X - image.ActualWidth));
            }
            if (topLeft.Y < 0)
            {
                imageTranslateTransform.Y += (2*topLeft.Y);
            }
            else if (topLeft.Y > image.ActualHeight)
            {
                imageTranslateTransform.Y += (2*(topLeft.Y - image.ActualHeight));
            }
        }

        /// <summary>
        /// Asks for confirmation, then removes either the scale or the current marker; the marker
        /// number shown to the user is the index plus 1. On cancel, nothing changes and the view
        /// stays zoomed in. After a removal, the markers are re-placed only once the zoom-out
        /// animation completes.
        /// </summary>
        private void crosshairs_TargetDeleted(object sender, EventArgs e)
        {
            if (editScale)
            {
                if (MessageBoxResult.OK == MessageBox.Show(Localisation.Messages.RemoveScaleMessage, Localisation.Messages.RemoveScale, MessageBoxButton.OKCancel))
                {
                    App.Scaler.RemoveScale();
                }
                else
                {
                    return;
                }
            }
            else
            {
                if (MessageBoxResult.OK == MessageBox.Show(String.Format(Localisation.Messages.DeleteMarkerConfirmFormat, currentCalibrationPointIndex + 1), Localisation.Messages.DeleteMarker, MessageBoxButton.OKCancel))
                {
                    App.Scaler.RemoveLocation((int)currentCalibrationPointIndex);
                }
                else
                {
                    return;
                }
            }
            this.editScale = false;
            ShowOverviewGuidanceText();
            SetButtonStates();
            this.placeMarkersOnAnimationComplete = true;
            FitImageOnScreen(true);
        }

        /// <summary>
        /// Reads the marker buttons by their position in ApplicationBar.Buttons (0 and 1) and
        /// enables each only when its calibration point exists.
        /// </summary>
        private void SetButtonStates()
        {
            applicationBarButtonMarker1 = (ApplicationBarIconButton)ApplicationBar.Buttons[0];
            applicationBarButtonMarker2 = (ApplicationBarIconButton)ApplicationBar.Buttons[1];
            applicationBarButtonMarker1.IsEnabled = App.Scaler.CalibrationPointCount >= 1;
            applicationBarButtonMarker2.IsEnabled = App.Scaler.CalibrationPointCount >= 2;
        }

        /// <summary>
        /// Consumes the one-shot request set by crosshairs_TargetDeleted, so later zoom-outs do not
        /// re-place the markers.
        /// </summary>
        private void scaleTranslateAnimation_Completed(object sender, EventArgs e)
        {
            if (placeMarkersOnAnimationComplete)
            {
                placeMarkersOnAnimationComplete = false;
                this.PlaceMarkers();
            }
        }

        /// <summary>
        /// The default back navigation is always cancelled. While zoomed in, back zooms out and
        /// leaves scale mode; otherwise the page flips out and then goes back.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            if (zoomedIn)
            {
                editScale = false;
                FitImageOnScreen(true);
                ShowOverviewGuidanceText();
            }
            else
            {
                FlipBack();
            }
        }

        /// <summary>
        /// Rotates the page projection from 0 to 90 degrees, then fits the image without animation
        /// and navigates. The handler removes itself so repeated flips do not stack handlers.
        /// </summary>
        void FlipOutTo(Uri uri)
        {
            animatePageProjection.From = 0.0;
            animatePageProjection.To = 90.0;
            EventHandler completedHandler = null;
            completedHandler = delegate(object sender, EventArgs e)
            {
                FitImageOnScreen(false);
                this.NavigationService.Navigate(uri);
                this.animatePageFlip.Completed -= completedHandler;
            };
            this.animatePageFlip.Completed += completedHandler;
            this.animatePageFlip.Begin();
        }

        /// <summary>
        /// Uses the same self-removing Completed handler pattern as FlipOutTo, but calls GoBack.
        /// </summary>
        void FlipBack()
        {
            // Once the page is flipping out, a second back would go back twice.
            if (flippingBack)
                return;
            flippingBack = true;
            animatePageProjection.From = 0.0;
            animatePageProjection.To = 90.0;
            EventHandler completedHandler = null;
            completedHandler = delegate(object sender, EventArgs e)
            {
                this.NavigationService.GoBack();
                this.animatePageFlip.Completed -= completedHandler;
            };
            this.animatePageFlip.Completed += completedHandler;
            this.animatePageFlip.Begin();
        }

        /// <summary>
        /// Finishes the turn from 270 to 360 degrees, so an incoming page appears to complete the
        /// rotation started by the flip out.
        /// </summary>
        void FlipIn()
        {
            animatePageProjection.From = 270.0;
            animatePageProjection.To = 360.0;
            this.animatePageFlip.Begin();
        }
    }
}
