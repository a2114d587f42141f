/*
 * Page for entering or changing the longitude and latitude of one calibration marker at a chosen
 * image point, checking the typed values and handing them to App.Scaler. The static _selectedPoint
 * and _calibrationPointIndex say which marker is being edited; OnNavigatedTo restores them from
 * PhoneApplicationService state and OnNavigatingFrom saves them back. Loaded subscribes to GPS
 * updates and fills the text boxes, and OnNavigatingFrom unsubscribes. Save, delete, cancel and
 * back leave the page through FlipBack, which plays the flip-out animation and then navigates
 * back.
 */
using System;
using System.Device.Location;
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using MapSnapGPS2.Localisation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace MapSnapGPS2
{
	public partial class EditMarker : PhoneApplicationPage
	{
		/// <summary>
		/// Last location reported by the GPS watcher, which may be unknown; stays null until the
		/// first update or the call made from Loaded.
		/// </summary>
		private GeoCoordinate lastValidLocation;
        static Point _selectedPoint;
        /// <summary>
        /// Static, so the values are shared by every instance of the page; null means a new marker
        /// is being added rather than an existing one edited.
        /// </summary>
        static int? _calibrationPointIndex;
        private bool useMetric = true;
        /// <summary>
        /// Set by FlipBack so that only the first exit request starts the flip and the GoBack.
        /// </summary>
        private bool flippingBack;

		public EditMarker()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Also called directly from Loaded to show the current fix. The label is updated through
		/// Dispatcher.BeginInvoke so the change runs on the UI thread.
		/// </summary>
		void gpsWatcher_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
		{
			lastValidLocation = e.Position.Location;

			if (lastValidLocation.IsUnknown)
			{
                // An unknown fix leaves the accuracy text unformatted and returns early.
                Dispatcher.BeginInvoke( () => { hyperlinkButtonCurrentLocation.Content = "Current location: unknown"; });
				return ;
			}
            
            string accuracy;
            if (useMetric)
            {
                accuracy = StaticUtils.GenerateDistanceStringMetric(lastValidLocation.HorizontalAccuracy);
            }
            else
            {
                accuracy = StaticUtils.GenerateDistanceStringImperial(lastValidLocation.HorizontalAccuracy);
            }

            Dispatcher.BeginInvoke(() => { hyperlinkButtonCurrentLocation.Content = string.Format(CultureInfo.InvariantCulture, "{0:F6}, {1:F6}, ±{2}", e.Position.Location.Latitude, e.Position.Location.Longitude, accuracy); });
		}

		void buttonDelete_Click(object sender, EventArgs e)
		{
			// The delete button is only enabled for an existing marker, so the index is normally
			// set here; the message shows it one-based, so index 0 appears as marker 1.
			if (MessageBoxResult.OK ==
				MessageBox.Show(string.Format(Messages.DeleteMarkerConfirmFormat, _calibrationPointIndex + 1), Messages.DeleteMarker, MessageBoxButton.OKCancel))
			{
				if (_calibrationPointIndex.HasValue)
				{
					App.Scaler.RemoveLocation(_calibrationPointIndex.Value);
				}
				FlipBack();
			}
		}

		void buttonSave_Click(object sender, EventArgs e)
		{
			double lat, lng;
			try
			{
				// Empty boxes are turned into a FormatException so they reach the same catch and
				// message as text that does not parse.
				if (textBoxLongitude.Text.Length == 0 || textBoxLatitude.Text.Length == 0)
				{
					throw new FormatException();
				}
				lng = ParseDegrees(textBoxLongitude.Text);
				lat = ParseDegrees(textBoxLatitude.Text);
				// Longitude must lie within -180 to 180 and latitude within -90 to 90, both
				// inclusive.
				if (lng < -180 || lng > +180 || lat < -90 || lat > +90)
				{
					throw new FormatException();
				}
			}
			catch
			{
				MessageBox.Show(Messages.EnterValidCoordinates, Messages.InvalidCoordinates, MessageBoxButton.OK);
				return;
			}

			string err;
			bool success;
			if (_calibrationPointIndex != null)
			{
				// UpdateLocation takes longitude and latitude before the image point, while
				// AddLocation below takes the image point first.
				success = App.Scaler.UpdateLocation((int)_calibrationPointIndex, lng, lat,
				                                    (float) _selectedPoint.X, (float) _selectedPoint.Y, out err);
			}
			else
			{
				success = App.Scaler.AddLocation((float) _selectedPoint.X, (float) _selectedPoint.Y, lng, lat, out err);
				if (success)
				{
					// Assumes the new point is appended last, so the index stored on leaving the
					// page refers to the new marker.
					_calibrationPointIndex = App.Scaler.CalibrationPointCount - 1;
				}
			}
			if (!success)
			{
				MessageBox.Show(Messages.NewMarkerInconsistent + Strings.ColonSpace + "\r\n" + err, Messages.UnableToAddMarker, MessageBoxButton.OK);
				return;
			}
			// Once at least two calibration points exist, any explicit scale is removed from the
			// scaler.
			if (App.Scaler.HasExplicitScale && App.Scaler.CalibrationPointCount >= 2)
			{
				App.Scaler.RemoveScale();
			}
			FlipBack();
		}

		void buttonCancel_Click(object sender, EventArgs e)
		{
			FlipBack();
		}

		private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
		{
			App.GpsWatcher.PositionChanged += new EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>>(gpsWatcher_PositionChanged);
			crosshairCanvas.SetSource(App.Image, _selectedPoint);

			if (_calibrationPointIndex != null)
			{
				double lat, lng;
				App.Scaler.GetCalibrationPoint((int)_calibrationPointIndex, out lat, out lng);
				// Written with six decimals in the invariant culture so ParseDegrees, which
				// expects '.' as the decimal point, can read them back on save.
				textBoxLatitude.Text = lat.ToString("F6", CultureInfo.InvariantCulture);
				textBoxLongitude.Text = lng.ToString("F6", CultureInfo.InvariantCulture);
			}
			// Delete only makes sense for a marker that already exists.
			EnableDeleteButton(_calibrationPointIndex != null);

			// Refresh accuracy text
			gpsWatcher_PositionChanged(this, new GeoPositionChangedEventArgs<GeoCoordinate>(App.GpsWatcher.Position));
		}

		protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
		{
			// Removing a freshly built delegate still unsubscribes, because delegates with the
			// same target and method compare equal.
			App.GpsWatcher.PositionChanged -= new EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>>(gpsWatcher_PositionChanged);
			PhoneApplicationService.Current.State["EditMarker_MarkerCalibrationPointIndex"] = _calibrationPointIndex;
			PhoneApplicationService.Current.State["EditMarker_MarkerSelectedPoint"] = _selectedPoint;
		}

		protected override void OnNavigatedTo(NavigationEventArgs e)
		{
            // Metric unless a DistanceUnits setting exists and is something other than "metres".
            useMetric = !IsolatedStorageSettings.ApplicationSettings.Contains("DistanceUnits") || (string)IsolatedStorageSettings.ApplicationSettings["DistanceUnits"] == "metres";
			if (PhoneApplicationService.Current.State.ContainsKey("EditMarker_MarkerCalibrationPointIndex"))
			{
				// Read with "as int?" so a stored null comes back as null; if the key is absent,
				// the static fields keep their current values.
				_calibrationPointIndex = PhoneApplicationService.Current.State["EditMarker_MarkerCalibrationPointIndex"] as int?;
				_selectedPoint = (Point)PhoneApplicationService.Current.State["EditMarker_MarkerSelectedPoint"];
			}
			FlipIn();
		}

		private void EnableDeleteButton(bool enabled)
		{
			((ApplicationBarIconButton)ApplicationBar.Buttons[0]).IsEnabled = enabled;
		}

        private void hyperlinkButtonCurrentLocation_Click(object sender, RoutedEventArgs e)
        {
            if (lastValidLocation == null || lastValidLocation.IsUnknown)
            {
                MessageBox.Show ("Current location is unknown. Please wait for a GPS signal");
                return;
            }

            // Locks the location object while both boxes are filled from it.
            lock (lastValidLocation)
            {
                textBoxLatitude.Text = lastValidLocation.Latitude.ToString("F6", CultureInfo.InvariantCulture);
                textBoxLongitude.Text = lastValidLocation.Longitude.ToString("F6", CultureInfo.InvariantCulture);

                setPositionAnimation.Begin();
            }
        }

        private void textBoxLatitude_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateUnitsButton(textBoxLatitude, buttonLatitudeDegrees);
        }

        /// <summary>
        /// The button offers the next unit symbol to type: nothing typed gives °, after ° it gives
        /// ', after ' it gives ", and after " it is empty, which makes its click do nothing.
        /// </summary>
        private void UpdateUnitsButton(TextBox t, Button b)
        {
            if (t.Text.IndexOf('"') != -1)
            {
                b.Content = "";
            }
            else if (t.Text.IndexOf('\'') != -1)
            {
                b.Content = '"';
            }
            else if (t.Text.IndexOf('°') != -1)
            {
                b.Content = '\'';
            }
            else
            {
                b.Content = '°';
            }
        }

        private static double ParseDegrees(string latLong)
        {
            // Accepts an optional minus sign, decimal degrees, and optional minutes and seconds,
            // each separator optional. For example, 51°30'15.5" gives 51 + 30/60 + 15.5/3600 =
            // 51.5043056. Minutes and seconds are not limited to below 60, so 10°75' gives 11.25.
            var rx = new System.Text.RegularExpressions.Regex(@"^(?<sign>\-?)(?<degrees>[\d]+(\.\d+)?)°?(?<minutes>[\d]*(\.\d+)?)\'?(?<seconds>[\d]*(\.\d+)?)\""?$", System.Text.RegularExpressions.RegexOptions.ExplicitCapture);
            var m = rx.Match(latLong);

            if (!m.Success)
            {
                throw new FormatException();
            }

            var signString = m.Groups["sign"].Value;
            var degreesString = m.Groups["degrees"].Value;
            var minutesString = m.Groups["minutes"].Value;
            var secondsString = m.Groups["seconds"].Value;

            var sign = signString == "-" ? -1 : +1;
            var degrees = double.Parse(degreesString, CultureInfo.InvariantCulture);
            var minutes = minutesString.Length == 0 ? 0 : double.Parse(minutesString, CultureInfo.InvariantCulture);
            var seconds = secondsString.Length == 0 ? 0 : double.Parse(secondsString, CultureInfo.InvariantCulture);

            // The sign applies to the whole sum, so -0°30' gives -0.5.
            var result = sign * (degrees + minutes / 60 + seconds / 3600);

            return result;
        }

        private void textBoxLongitude_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateUnitsButton(textBoxLongitude, buttonLongitudeDegrees);
        }

        private void buttonLatitudeDegrees_Click(object sender, RoutedEventArgs e)
        {
            if (buttonLatitudeDegrees.Content.ToString().Length > 0)
            {
                textBoxLatitude.Text += buttonLatitudeDegrees.Content;
                textBoxLatitude.Select(textBoxLatitude.Text.Length, 0);
                // Puts the caret at the end, then refocuses the box on a later dispatcher pass
                // after a 100 ms pause on the UI thread.
                Dispatcher.BeginInvoke(() => { System.Threading.Thread.Sleep(100); textBoxLatitude.Focus(); });
            }
        }

        private void buttonLongitudeDegrees_Click(object sender, RoutedEventArgs e)
        {
            if (buttonLongitudeDegrees.Content.ToString().Length > 0)
            {
				textBoxLongitude.Text += buttonLongitudeDegrees.Content;
                textBoxLongitude.Select(textBoxLongitude.Text.Length, 0);
                Dispatcher.BeginInvoke(() => { System.Threading.Thread.Sleep(100); textBoxLongitude.Focus(); });
            }
        }

        // Back pressed - cancel edit/move
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // Cancels the default back navigation so the page can flip out before GoBack is
            // called.
            e.Cancel = true;
            FlipBack();
        }

        private void FlipBack()
        {
            // Once the page is flipping out, a second back, save or cancel would go back twice.
            if (flippingBack)
                return;
            flippingBack = true;
            // Flip-out turns the page from 0 to 90 degrees; FlipIn turns it from 270 to 360, so
            // the two together look like one continuous turn.
            animatePageProjection.From = 0;
            animatePageProjection.To = 90;
            EventHandler Completed = null;
            Completed = delegate(System.Object sender, System.EventArgs e)
            {
                NavigationService.GoBack();
                // The handler removes itself so a later flip-in on the same storyboard does not
                // navigate back again.
                animatePageFlip.Completed -= Completed;
            };
            animatePageFlip.Completed += Completed;
            animatePageFlip.Begin();
        }

        protected override void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            // Tests the Portrait flag bit, so any portrait orientation picks the "Portrait" visual
            // state and all others pick "Landscape".
            string strState = ((e.Orientation & PageOrientation.Portrait) == PageOrientation.Portrait) ? "Portrait" : "Landscape";
            VisualStateManager.GoToState(this, strState, true);
            base.OnOrientationChanged(e);
        }

        private void FlipIn()
        {
            animatePageProjection.From = 270;
            animatePageProjection.To = 360;
            animatePageFlip.Begin();
        }

		private void textBoxLatitude_KeyUp(object sender, KeyEventArgs e)
		{
			// Move to the next textbox on enter.
			if (e.Key == Key.Enter)
			{
				textBoxLongitude.Focus();
			}
		}

		private void textBoxLongitude_KeyUp(object sender, KeyEventArgs e)
		{
			// Move focus to the current location link on enter.
			if (e.Key == Key.Enter)
			{
				hyperlinkButtonCurrentLocation.Focus();
			}
		}
	}
}
