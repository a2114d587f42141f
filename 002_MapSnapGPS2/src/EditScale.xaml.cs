/*
 * Lets the user enter the real distance between two picked image points, converts it to metres and
 * stores it through App.Scaler, or removes an explicit scale. The points sit in static fields.
 * Together with the typed distance and the unit choice, they go into the phone's transient state
 * on leaving and come back on arrival. Save, cancel, delete and the hardware back key all end in
 * FlipBack, which plays the flip-out animation and only then navigates back.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Navigation;
using MapSnapGPS2.Localisation;
using System.IO.IsolatedStorage;

namespace MapSnapGPS2
{
    public partial class EditScale : PhoneApplicationPage
    {
        /// <summary>
        /// Static, so the points outlive a page instance; they are also written to transient state
        /// in OnNavigatingFrom.
        /// </summary>
        private static Point _scalePoint1;    // Saved in-between deactivation
        private static Point _scalePoint2;
        /// <summary>
        /// Set by the first FlipBack and never cleared, so each page instance navigates back at
        /// most once.
        /// </summary>
        private bool flippingBack;

        public EditScale()
        {
            InitializeComponent();

            // Set the correct item in the listbox
            var isMetric = !IsolatedStorageSettings.ApplicationSettings.Contains("DistanceUnits")
                            || (string)IsolatedStorageSettings.ApplicationSettings["DistanceUnits"] == "metres";
            this.listBoxUnits.SelectedIndex = isMetric ? 0 : 3;
        }

        private void buttonDelete_Click(object sender, EventArgs e)
        {
            if (System.Windows.MessageBoxResult.OK ==
                MessageBox.Show(Messages.RemoveScaleMessage, Messages.RemoveScale, MessageBoxButton.OKCancel))
            {
                // If it had an explicit scale, remove it.
                if (App.Scaler.HasExplicitScale)
                {
                    App.Scaler.RemoveScale();
                }

                FlipBack();
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            FlipBack();
        }

        private void buttonSave_Click(object sender, EventArgs e)
        {
            double distance;
            try
            {
                // Parsed with the invariant culture, so "2.5" means 2.5 whatever the phone's
                // locale.
                distance = double.Parse(textBoxDistance.Text, CultureInfo.InvariantCulture);
                // The negated test also rejects NaN, which compares false with everything; the
                // throw lands in the catch and shows the same message as a parse failure.
                if (!(distance > 0))
                {
                    throw new FormatException();
                }
            }
            catch
            {
                MessageBox.Show(Messages.EnterValidDistance, Messages.InvalidDistanceEntered, MessageBoxButton.OK);
                return;
            }

            // Identical points have no pixel length to set against the entered distance.
            if (PixelsBetween(_scalePoint1, _scalePoint2) == 0)
            {
                MessageBox.Show(Messages.SelectDifferentPoints, Messages.IdenticalPointsSelected, MessageBoxButton.OK);
                return;
            }

            // The item's text is used as the unit name for ConvertDistance; a name it does not
            // know gives 0 metres.
            var units = (string)((ListBoxItem)this.listBoxUnits.SelectedItem).Content;
            // For example, 100 feet becomes 100 / 5280 * 1609.344 = 30.48 metres.
            App.Scaler.AddScale(_scalePoint1, _scalePoint2, DistanceConverter.ConvertDistance(distance, units, "metres"));
            FlipBack();
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            this.scaleCanvas.SetSource(App.Image, _scalePoint1, _scalePoint2);
            EnableDeleteButton(App.Scaler.HasExplicitScale);
        }

        private void EnableDeleteButton(bool enabled)
        {
            (ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = enabled;
        }

        double PixelsBetween(Point p1, Point p2)
        {
            return Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2));
        }

        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            // Saved across deactivation
            PhoneApplicationService.Current.State["EditScale_ScaleDistance"] = this.textBoxDistance.Text;
            // These keys are read back in OnNavigatedTo when the page is shown again.
            PhoneApplicationService.Current.State["EditScale_ScaleUnitsIndex"] = this.listBoxUnits.SelectedIndex;
            PhoneApplicationService.Current.State["EditScale_ScalePoint1"] = _scalePoint1;
            PhoneApplicationService.Current.State["EditScale_ScalePoint2"] = _scalePoint2;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Restore saved values
            if (PhoneApplicationService.Current.State.ContainsKey("EditScale_ScaleUnitsIndex"))
            {
                this.listBoxUnits.SelectedIndex = (int)PhoneApplicationService.Current.State["EditScale_ScaleUnitsIndex"];
            }
            if (PhoneApplicationService.Current.State.ContainsKey("EditScale_ScaleDistance"))
            {
                this.textBoxDistance.Text = (string)PhoneApplicationService.Current.State["EditScale_ScaleDistance"];
            }
            if (PhoneApplicationService.Current.State.ContainsKey("EditScale_ScalePoint1"))
            {
                // Both points are saved together, so the presence of the first key is taken to
                // mean the second is there.
                _scalePoint1 = (Point)PhoneApplicationService.Current.State["EditScale_ScalePoint1"];
                _scalePoint2 = (Point)PhoneApplicationService.Current.State["EditScale_ScalePoint2"];
            }

            FlipIn();
        }

        protected override void OnOrientationChanged(Microsoft.Phone.Controls.OrientationChangedEventArgs e)
        {
            // Tested with a mask because the up and down portrait values both contain the Portrait
            // flag.
            var state = (e.Orientation & PageOrientation.Portrait) == PageOrientation.Portrait ? "Portrait" : "Landscape";
            VisualStateManager.GoToState(this, state, true);
            base.OnOrientationChanged(e);
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the default back navigation lets the flip-out animation play before
            // FlipBack navigates.
            e.Cancel = true;
            FlipBack();
        }

        private void FlipBack()
        {
            // Once the page is flipping out, a second back, save or cancel would go back twice.
            if (flippingBack)
                return;
            flippingBack = true;
            // Turns the page from flat to edge-on; FlipIn turns it from 270 to 360 degrees, so the
            // page enters from the opposite edge.
            animatePageProjection.From = 0;
            animatePageProjection.To = 90;

            EventHandler handler = null;
            // The handler removes itself after its first run, so a later Begin on the same
            // storyboard, as FlipIn does, cannot trigger GoBack again.
            handler = delegate(object sender, EventArgs e)
            {
                this.NavigationService.GoBack();
                animatePageFlip.Completed -= handler;
            };
            animatePageFlip.Completed += handler;

            animatePageFlip.Begin();
        }

        private void FlipIn()
        {
            animatePageProjection.From = 270;
            animatePageProjection.To = 360;
            animatePageFlip.Begin();
        }
    }
}
