/*
 * Page that shows the current GPS fix as decimal and degrees-minutes-seconds coordinates,
 * altitude, horizontal accuracy, UTM and course. When the page loads it subscribes to
 * App.GpsWatcher's PositionChanged and renders the watcher's current position at once; when
 * navigation away begins it unsubscribes. The distance unit is read from isolated storage on each
 * arrival, and every update formats distances as metric or imperial accordingly. The three flip
 * helpers share the animatePageProjection angles and the animatePageFlip storyboard: each sets
 * From and To, then begins the storyboard.
 */
using System;
using System.Windows;
using System.Device.Location;
using System.IO.IsolatedStorage;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace MapSnapGPS2
{
    public partial class GpsPosition : PhoneApplicationPage
    {
        /// <summary>
        /// Defaults to metric, but OnNavigatedTo overwrites it from the stored setting each time
        /// the page is shown.
        /// </summary>
        bool useMetric = true;
		
        public GpsPosition()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the distance unit setting and flips the page in.
        /// </summary>
        /// <param name="e">Event data.</param>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // True when the "DistanceUnits" key is absent or holds exactly "metres"; any other
            // stored string selects imperial formatting.
            this.useMetric = !IsolatedStorageSettings.ApplicationSettings.Contains("DistanceUnits") || (string)IsolatedStorageSettings.ApplicationSettings["DistanceUnits"] == "metres";
			
            // Flippy flippy.
            FlipIn();
        }


        /// <summary>
        /// Detaches the handler added in PhoneApplicationPage_Loaded, so the watcher stops writing
        /// to this page's text blocks once navigation away starts.
        /// </summary>
        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            App.GpsWatcher.PositionChanged -= GpsWatcher_PositionChanged;
        }

        /// <summary>
        /// Handles the position changed event to update the position.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event data.</param>
        private void GpsWatcher_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            // Calculate all the stuff.

            if (e.Position.Location.IsUnknown)
            {
                // Without a fix, every field but textBlockCourse is set to "unknown"; the course
                // text keeps whatever it last showed.
                this.textBlockLatitude.Text = "unknown";
                this.textBlockLongitude.Text = "unknown";
                this.textBlockLatitudeDMS.Text = "unknown";
                this.textBlockLongitudeDMS.Text = "unknown";
                this.textBlockAltitudePrimary.Text = "unknown";
                this.textBlockAccuracy.Text = "unknown";
                this.textBlockUTM.Text = "unknown";
            }
            else
            {
                // Decimal
                this.textBlockLatitude.Text = e.Position.Location.Latitude.ToString("F6");
                // "F6" gives six decimal places, e.g. 51.5 becomes "51.500000".
                this.textBlockLongitude.Text = e.Position.Location.Longitude.ToString("F6");

                // Degrees, Minutes, Seconds.
                this.textBlockLatitudeDMS.Text = StaticUtils.ToDMS(e.Position.Location.Latitude);
                this.textBlockLongitudeDMS.Text = StaticUtils.ToDMS(e.Position.Location.Longitude);

                // An altitude that is missing (NaN) or exactly zero is shown as unknown, so a real
                // sea-level reading also shows as unknown.
                if (e.Position.Location.Altitude == 0 || double.IsNaN(e.Position.Location.Altitude))
                {
                    this.textBlockAltitudePrimary.Text = "unknown";
                }
                else
                {
                    // Altitude and its vertical accuracy use the same unit helper and are joined
                    // with "±", giving "<altitude>±<accuracy>".
                    if (this.useMetric)
                    {
                        this.textBlockAltitudePrimary.Text = string.Format("{0}±{1}",
                            StaticUtils.GenerateDistanceStringMetric(e.Position.Location.Altitude),
                            StaticUtils.GenerateDistanceStringMetric(e.Position.Location.VerticalAccuracy));
                    }
                    else
                    {
                        this.textBlockAltitudePrimary.Text = string.Format("{0}±{1}",
                            StaticUtils.GenerateDistanceStringImperial(e.Position.Location.Altitude),
                            StaticUtils.GenerateDistanceStringImperial(e.Position.Location.VerticalAccuracy));
                    }
                }

                if (this.useMetric)
                {
                    // Only the accuracy is shown here, prefixed with "±", as a radius around the
                    // position.
                    this.textBlockAccuracy.Text = "±" + StaticUtils.GenerateDistanceStringMetric(e.Position.Location.HorizontalAccuracy);
                }
                else
                {
                    this.textBlockAccuracy.Text = "±" + StaticUtils.GenerateDistanceStringImperial(e.Position.Location.HorizontalAccuracy);
                }
				
                // UTM and course are computed from the same location object the other fields used,
                // so all fields describe one fix.
                this.textBlockUTM.Text = StaticUtils.GetUTM(e.Position.Location.Latitude, e.Position.Location.Longitude);
                this.textBlockCourse.Text = StaticUtils.GetCourseString(e.Position.Location.Course);
            }
        }

        /// <summary>
        /// Subscribes first, then calls the handler directly with the watcher's current Position so
        /// the page fills in without waiting for the next change event.
        /// </summary>
        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            App.GpsWatcher.PositionChanged += GpsWatcher_PositionChanged;

            // Display the current value.
            this.GpsWatcher_PositionChanged(this, new GeoPositionChangedEventArgs<GeoCoordinate>(App.GpsWatcher.Position));
        }

        /// <summary>
        /// Rotates the page from 0 to 90 degrees and navigates to uri once the storyboard
        /// completes.
        /// </summary>
        private void FlipOutTo(Uri uri)
        {
            animatePageProjection.From = 0;
            animatePageProjection.To = 90;

            // Handle the completed event on this run only.
            EventHandler handler = null;
            // handler is set to null first so the lambda can refer to itself; removing it after
            // one run keeps later runs of the shared storyboard, such as FlipIn, from navigating
            // again.
            handler = (sender, e) =>
            {
                NavigationService.Navigate(uri);
                animatePageFlip.Completed -= handler;
            };

            animatePageFlip.Completed += handler;
            animatePageFlip.Begin();
        }

        /// <summary>
        /// Same 0 to 90 degree rotation as FlipOutTo, but goes back in the navigation history on
        /// completion.
        /// </summary>
        private void FlipBack()
        {
            animatePageProjection.From = 0;
            animatePageProjection.To = 90;

            // Handle the completed event on this run only.
            EventHandler handler = null;
            handler = (sender, e) =>
            {
                NavigationService.GoBack();
                animatePageFlip.Completed -= handler;
            };

            animatePageFlip.Completed += handler;
            animatePageFlip.Begin();
        }

        /// <summary>
        /// Rotates from 270 to 360 degrees so the page turns into view; no completion handler is
        /// attached, so nothing happens when it ends.
        /// </summary>
        private void FlipIn()
        {
            animatePageProjection.From = 270;
            animatePageProjection.To = 360;

            animatePageFlip.Begin();
        }
    }
}
