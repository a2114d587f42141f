/*
 * Runs the main map page: it connects app-wide events (image loaded, frame obscured or unobscured,
 * GPS position changes, track-log entries) to the image viewer and its overlay markers. It also
 * keeps the application bar, button icons and guidance text in step with whether an image is
 * loaded and whether App.Scaler is calibrated. The constructor hooks the image and frame events,
 * the first successful Loaded hooks GPS and logging, and each image load re-subscribes to the
 * scaler's Scaled event, which drives InitialiseUIElements. Leaving the page saves viewer state
 * and pauses deep zoom, and arriving restores both. A debug-only routine replays a fixed list of
 * coordinates from a background thread through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using System.Device.Location;
using System.Threading;
using System.Diagnostics;
using ImageEnhancer;

namespace MapSnapGPS2
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Setting this also sets the viewer's Render flag. It is turned off before moving to the
        /// calibration, GPS position and settings pages, and back on in Loaded.
        /// </summary>
        public bool Render { get { return _render; } set { _render = value; imageViewer.Render = value; } }
        /// <summary>
        /// Most recent GPS fix. It stays null until a position arrives while App.Scaler exists, and
        /// UpdateGuidanceText treats null the same as an unknown location.
        /// </summary>
        GeoCoordinate lastLocation;
        bool _render = true;
        /// <summary>
        /// Guards the one-time work in Loaded (the purchase menu item and the GPS and logger
        /// subscriptions), so later Loaded events do not add duplicate handlers or menu items.
        /// </summary>
        bool firstLoad = true;
        /// <summary>
        /// The text the guidance popup should end up showing; guidanceText.Text can lag behind it
        /// while the fade animations run.
        /// </summary>
        string desiredGuidanceText = "";

        #region constructors/destructor

        public MainPage()
        {
            InitializeComponent();
            
            // Metric is used when no DistanceUnits setting is stored or when it equals "metres";
            // any other stored string selects non-metric units.
            scaleMarker.UseMetric = !IsolatedStorageSettings.ApplicationSettings.Contains("DistanceUnits") || (String)IsolatedStorageSettings.ApplicationSettings["DistanceUnits"] == "metres";
            // Returns without doing anything while App.Scaler is null, so the guidance popup stays
            // hidden until an image exists.
            UpdateGuidanceText();
            // App.ImageLoaded is a static event, so this page instance stays subscribed through
            // the App class.
            App.ImageLoaded += new EventHandler<ImageLoadedEventArgs>(App_ImageLoaded);
            ((App)(Application.Current)).RootFrame.Obscured += new EventHandler<ObscuredEventArgs>(RootFrame_Obscured);
            ((App)(Application.Current)).RootFrame.Unobscured += new EventHandler(RootFrame_Unobscured);

            // Manually trigger the ImageLoaded event if a map image has already been loaded
            if (App.Image != null)
                App_ImageLoaded(this, new ImageLoadedEventArgs(PhoneApplicationService.Current.StartupMode == StartupMode.Launch));
        }

        

        #endregion

        #region event handlers

        void RootFrame_Unobscured(object sender, EventArgs e)
        {
            // Resumes deep zoom once the frame is no longer covered, matching the pause in
            // RootFrame_Obscured.
            imageViewer.DeepZoomPaused = false;
        }

        void RootFrame_Obscured(object sender, ObscuredEventArgs e)
        {
            // Pauses deep zoom work while something such as the lock screen covers the frame.
            imageViewer.DeepZoomPaused = true;
        }

        void App_ImageLoaded(object sender, ImageLoadedEventArgs e)
        {
            // Removes the initial load or photograph buttons from the grid, since an image is now
            // available.
            ContentGrid.Children.Remove(gridLoadImageButtonContainer);

            if (App.Scaler != null)
                App.Scaler.Scaled -= new ScaledHandler(scaler_Scaled);

            // Passes true only when a calibrated scaler exists; otherwise it passes null.
            imageViewer.ToggleLock(App.Scaler != null && App.Scaler.IsScaled ? (bool?)true : null);

            // In trial mode the shared image is converted to black and white before the viewer
            // loads it.
            if (StaticUtils.TrialMode)
            {
                WriteableBitmap wb = App.Image;
                EnhanceUtils.ToBlackAndWhite(ref wb);
            }
            imageViewer.LoadImage();

            App.Scaler.Scaled += new ScaledHandler(scaler_Scaled);

            // Clears track points left over from the previous image; InitialiseUIElements below
            // supplies them again when the map is calibrated.
            imageViewer.SetTrackLogEntries(null);
            UpdateGuidanceText();
            SetButtonImages();
            SetApplicationBarItemStates();
            // Runs last so the markers, icons and bar states reflect the new scaler's calibration.
            InitialiseUIElements(App.Scaler.IsScaled);
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            // With location access denied, the page warns the user, disables every application bar
            // item, makes both load buttons show only the warning, and returns before the GPS
            // subscriptions. Because firstLoad stays true, those subscriptions are never made in
            // that case.
            if (App.GpsWatcher.Permission == GeoPositionPermission.Denied)
            {
                MessageBox.Show("MapSnap GPS cannot run properly without GPS services. Please turn on location services in the settings on your device before reloading MapSnap GPS", "GPS services are disabled", MessageBoxButton.OK);
                ApplicationBar.MenuItems.Cast<ApplicationBarMenuItem>().ToList().ForEach(x => x.IsEnabled = false);
                ApplicationBar.Buttons.Cast<ApplicationBarIconButton>().ToList().ForEach(x => x.IsEnabled = false);

                // The original handlers are removed first so these buttons no longer navigate to
                // the image loader.
                this.buttonLoadMap.Click -= buttonLoadMap_Click;
                this.buttonPhotographMap.Click -= buttonPhotographMap_Click;
                this.buttonLoadMap.Click += (x, y) => MessageBox.Show("MapSnap GPS cannot run properly without GPS services. Please turn on location services in the settings on your device before reloading MapSnap GPS", "GPS services are disabled", MessageBoxButton.OK);
                this.buttonPhotographMap.Click += (x, y) => MessageBox.Show("MapSnap GPS cannot run properly without GPS services. Please turn on location services in the settings on your device before reloading MapSnap GPS", "GPS services are disabled", MessageBoxButton.OK);
                return;
            }

            if (StaticUtils.TrialMode)
                ApplicationTitle.Text = "MAPSNAP GPS - TRIAL MODE";

            // Adds the purchase menu item only on the first load, because the menu persists across
            // later loads.
            if (firstLoad && StaticUtils.TrialMode)
            {
                ApplicationBarMenuItem buyApp = new ApplicationBarMenuItem("purchase");
                buyApp.Click += new EventHandler(buyApp_Click);
                ApplicationBar.MenuItems.Add(buyApp);
            }

            Render = true;
            scaleMarker.UseMetric = !IsolatedStorageSettings.ApplicationSettings.Contains("DistanceUnits") || (String)IsolatedStorageSettings.ApplicationSettings["DistanceUnits"] == "metres";
            // Without a calibrated scaler there is no position to follow, so the viewer is put
            // into MapOrientation mode.
            if (App.Scaler == null || !App.Scaler.IsScaled)
                imageViewer.SetMapMode(MapMode.MapOrientation);
            SetApplicationBarItemStates();

            // Later loads only refresh the guidance text; the subscriptions below must happen
            // exactly once.
            if (!firstLoad)
            {
                UpdateGuidanceText();
                return;
            }

            // Cleared before subscribing so that no later Loaded reaches this code again.
            firstLoad = false;
            App.GpsWatcher.PositionChanged += new EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>>(gpsWatcher_PositionChanged);
            // Gives the viewer the same watcher this page listens to, so both react to the same
            // fixes.
            imageViewer.GpsWatcher = App.GpsWatcher;
            App.TrackLogger.ItemLogged += new TrackLogger.PositionLoggedDelegate(logger_AccuratePositionFound);
        }

        private void buyApp_Click(object sender, EventArgs e)
        {
            MarketplaceDetailTask task = new MarketplaceDetailTask();
            task.Show();
        }

        /// <summary>
        /// Only a calibrated map receives points one at a time; the initial batch comes from
        /// InitialiseUIElements or OnNavigatedTo.
        /// </summary>
        void logger_AccuratePositionFound(TrackLogEntry entry)
        {
            if (App.Scaler != null && App.Scaler.IsScaled) imageViewer.AddTrackLogEntry(entry);
        }

        void gpsWatcher_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            // Ignores fixes until a scaler exists, so lastLocation stays null before then.
            if (App.Scaler == null) return;
            lastLocation = e.Position.Location;
            // Skips guidance updates while the page is not visible.
            if (this.Visibility == Visibility.Visible) UpdateGuidanceText();
            // The screen is kept from idling while a valid fix is arriving; an unknown location
            // lets the phone lock normally again.
            if (lastLocation.IsUnknown)
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
            else
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
        }

        /// <summary>
        /// Chooses between three guidance messages: uncalibrated, calibrated but waiting for a fix,
        /// or calibrated with a fix (empty text, which hides the popup).
        /// </summary>
        private void UpdateGuidanceText()
        {
            if (App.Scaler == null) return;
            if (App.Scaler.IsScaled)
            {
                if (lastLocation == null || lastLocation.IsUnknown)
                    SetGuidanceText("Waiting for GPS signal");
                else
                    SetGuidanceText("");
            }
            else
            {
                SetGuidanceText("Map not calibrated. Please select \"calibrate\" from the main menu.");
            }
        }

        private void applicationBarButtonFolder_Click(object sender, EventArgs e)
        {
            LaunchImageLoader(true);
        }

        private void SetApplicationBarItemStates()
        {
            // Buttons and menu items are found by position, so this depends on their order in the
            // page's application bar.
            ApplicationBarIconButton calibrateButton = (ApplicationBarIconButton)this.ApplicationBar.Buttons[2];
            ApplicationBarIconButton gpsPositionButton = (ApplicationBarIconButton)this.ApplicationBar.Buttons[3];
            ApplicationBarMenuItem settingsButton = (ApplicationBarMenuItem)this.ApplicationBar.MenuItems[0];
            ApplicationBarMenuItem exportTrackLogButton = (ApplicationBarMenuItem)this.ApplicationBar.MenuItems[2];

            bool mapLoaded = App.Image != null;
            bool mapScaled = App.Scaler != null && App.Scaler.IsScaled;

            settingsButton.IsEnabled = mapLoaded;
            // Calibrate and GPS position are enabled only for a loaded and calibrated map;
            // settings needs only a loaded image, and export also requires full (non-trial) mode.
            calibrateButton.IsEnabled = mapLoaded ? mapScaled : false; ;
            gpsPositionButton.IsEnabled = mapLoaded ? mapScaled : false; ;
            exportTrackLogButton.IsEnabled = mapLoaded && !StaticUtils.TrialMode;
        }

        /// <summary>
        /// Raised by the scaler when calibration changes; located drives both the lock state and
        /// the visibility of the overlays.
        /// </summary>
        private void scaler_Scaled(bool located, bool wasPreviouslyLocated)
        {
            imageViewer.ToggleLock(located);

            // Stores the mode in the PhoneApplicationService state dictionary, which survives the
            // app being deactivated.
            PhoneApplicationService.Current.State["ImageViewer_MapMode"] = imageViewer.MapMode;
            InitialiseUIElements(located);
        }

        /// <summary>
        /// Shows or hides the orientation and scale markers and the track display according to
        /// whether the map is located, then refreshes the icons and bar states.
        /// </summary>
        private void InitialiseUIElements(bool located)
        {
            orientationMarker.Visibility = located ? Visibility.Visible : Visibility.Collapsed;
            scaleMarker.Visibility = located ? Visibility.Visible : Visibility.Collapsed;

            if (located)
            {
                double scale;
                // Gets pixels per metre from the scaler; the zoom factor is applied separately in
                // imageViewer_ZoomLevelChanged.
                App.Scaler.GetScale(out scale);
                scaleMarker.PixelsPerMetre = scale;
                // The existing track log, thinned for display, is handed to the viewer once calibration
                // succeeds; later points arrive one at a time through logger_AccuratePositionFound.
                imageViewer.SetTrackLogEntries(App.TrackLogger.GetLogForDisplay(Constants.MaximumDisplayedTrackPoints));

                // Must follow calibration, since the marker angle uses the scaler's rotation.
                OrientOrientationMarker();
            }
            else
            {
                imageViewer.SetTrackLogEntries(null);
                // With no calibration there is no position to mark, so the cursor is hidden along
                // with the track.
                imageViewer.HideCursor();
            }

            SetButtonImages();
            SetApplicationBarItemStates();
        }

        private void applicationBarButtonCamera_Click(object sender, EventArgs e)
        {
            LaunchImageLoader(false);
        }

        private void ShowCalibrationScreen()
        {
            // Discard existing calibration state
            if (PhoneApplicationService.Current.State.ContainsKey("Calibration_CurrentCalibrationPointIndex"))
                PhoneApplicationService.Current.State.Remove("Calibration_CurrentCalibrationPointIndex");

            // Rendering stops before the flip-out animation and navigation.
            Render = false;
            FlipOutTo(new Uri("/Calibration.xaml", UriKind.RelativeOrAbsolute));
        }


        private void ShowGpsPositionScreen()
        {
            Render = false;
            FlipOutTo(new Uri("/GpsPosition.xaml", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// When the popup is showing and the text differs, it runs the animation from 0.5 to 0
        /// without changing the text. On completion, guidanceShowAnimation_Completed sees the
        /// mismatch and calls this again with opacity at 0, which sets the new text and fades it in
        /// from 0 to 0.5. For example, with "Waiting for GPS signal" showing, SetGuidanceText("")
        /// fades the popup out, and the second call finds empty text and leaves it hidden.
        /// </summary>
        private void SetGuidanceText(string text)
        {
            desiredGuidanceText = text;
            if (canvasPopupGuidance.Opacity != 0)
            {
                if (guidanceText.Text != desiredGuidanceText)
                {
                    animateGuidanceTextOpacity.From = 0.5;
                    animateGuidanceTextOpacity.To = 0;
                    guidanceShowAnimation.Begin();
                }
            }
            else
            {
                // Empty text while hidden needs no animation.
                if (text != "")
                {
                    guidanceText.Text = text;
                    animateGuidanceTextOpacity.From = 0;
                    animateGuidanceTextOpacity.To = 0.5;
                    guidanceShowAnimation.Begin();
                }
            }
        }

        private void ShowQuickPopup(string text)
        {
            quickPopup.Text = text;
            quickPopupShowAnimation.Begin();
        }

        /// <summary>
        /// Closes the fade-out and fade-in loop, and also picks up any text requested while an
        /// animation was already running.
        /// </summary>
        private void guidanceShowAnimation_Completed(object sender, EventArgs e)
        {
            if (desiredGuidanceText != guidanceText.Text)
                SetGuidanceText(desiredGuidanceText);
        }

        private void applicationBarButtonLock_Click(object sender, EventArgs e)
        {
            imageViewer.ToggleLock();
            SetButtonImages();
        }

        private void imageViewer_ZoomLevelChanged(object sender, ZoomLevelChangedEventArgs e)
        {
            // The scale bar only has meaning for a calibrated map, so zoom changes are ignored
            // otherwise.
            if (App.Scaler.IsScaled)
                scaleMarker.ScaleFactor = e.NewScale;
        }

        private void imageViewer_Rotated(object sender, RotatedEventArgs e)
        {
            OrientOrientationMarker();
        }

        private void OrientOrientationMarker()
        {
            // Converts the scaler's rotation from radians to degrees and adds the viewer's own
            // rotation; for example, π/2 rad plus a 30° view rotation gives 120°.
            orientationMarker.Rotation = App.Scaler.RotationRadians * 180.0 / Math.PI + imageViewer.RotationDegrees;
        }

        private void applicationBarButtonOrientation_Click(object sender, EventArgs e)
        {
            imageViewer.ToggleOrientation();
            SetButtonImages();
        }



        

        #endregion

        #region method overrides

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The NewImage flag is consumed here so it affects only this one arrival; removing an
            // absent key does nothing.
            bool hasNewImage = PhoneApplicationService.Current.State.ContainsKey("NewImage");
            PhoneApplicationService.Current.State.Remove("NewImage");
            if (hasNewImage)
            {
                if (App.Image == null)
                    gridLoadImageButtonContainer.Visibility = Visibility.Visible;
                imageViewer.ClearState();
                SetApplicationBarItemStates();
            }
            // Runs after ClearState for a new image, so the viewer starts fresh in that case and
            // restores the saved view otherwise.
            imageViewer.RestoreState();
            imageViewer.DeepZoomPaused = false;

            // Reloads the thinned track log on arrival for a calibrated map, so points logged
            // while another page was shown appear.
            if (App.TrackLogger != null && App.Scaler != null && App.Scaler.IsScaled)
                imageViewer.SetTrackLogEntries(App.TrackLogger.GetLogForDisplay(Constants.MaximumDisplayedTrackPoints));

            SetButtonImages();

            // A non-zero projection angle, such as the 90° that FlipOutTo leaves behind, is
            // animated back into view.
            if (planeProjection.RotationY != 0d) FlipIn();

            // Deep zoom is enabled only when the setting exists and is true.
            imageViewer.EnableDeepZoom = IsolatedStorageSettings.ApplicationSettings.Contains("EnableDeepZoom") && (bool)IsolatedStorageSettings.ApplicationSettings["EnableDeepZoom"];
        }

        private void SetButtonImages()
        {
            // Icons are chosen from the viewer's current MapMode, and a description of the mode is
            // shown as a quick popup only for a calibrated map.
            ApplicationBarIconButton buttonLock = (ApplicationBarIconButton)this.ApplicationBar.Buttons[2];
            ApplicationBarIconButton buttonOrientation = (ApplicationBarIconButton)this.ApplicationBar.Buttons[3];

            if (imageViewer.MapMode.IsLocked())
                buttonLock.IconUri = new Uri("/ApplicationBar/lock.png", UriKind.Relative);
            else
                buttonLock.IconUri = new Uri("ApplicationBar/move.png", UriKind.Relative);

            if (imageViewer.MapMode.IsDynamicOrientation())
                buttonOrientation.IconUri = new Uri("/ApplicationBar/orientationDynamic.png", UriKind.Relative);
            else if (imageViewer.MapMode.IsNorthOrientation())
                buttonOrientation.IconUri = new Uri("/ApplicationBar/orientationNorth.png", UriKind.Relative);
            else
                buttonOrientation.IconUri = new Uri("/ApplicationBar/orientation.png", UriKind.Relative);

            // set quick popup here
            if (App.Scaler != null && App.Scaler.IsScaled)
            {
                // Branch order matters: dynamic orientation wins first, and a north-oriented
                // calibration produces the map-orientation wording because that branch comes
                // before the north-orientation one.
                if (imageViewer.MapMode.IsDynamicOrientation())
                    ShowQuickPopup("Dynamic orientation. Your current location is centred, and the map will rotate as you move");
                else if (imageViewer.MapMode.IsLocked() && (imageViewer.MapMode.IsMapOrientation()
                    || App.Scaler.IsNorthOriented))
                    ShowQuickPopup("Locked map orientation. The map will move to keep your position onscreen");
                else if (imageViewer.MapMode.IsLocked() && imageViewer.MapMode.IsNorthOrientation())
                    ShowQuickPopup("Locked north orientation. The map is north oriented, and will move to keep your position onscreen");
                else if (!imageViewer.MapMode.IsLocked() && (imageViewer.MapMode.IsMapOrientation()
                    || App.Scaler.IsNorthOriented))
                    ShowQuickPopup("Unlocked map orientation. Finger dragging is enabled");
                else if (!imageViewer.MapMode.IsLocked() && imageViewer.MapMode.IsNorthOrientation())
                    ShowQuickPopup("Unlocked north orientation. The map is north oriented, and finger dragging is enabled");
            }

        }

        /// <summary>
        /// Saves the viewer state for OnNavigatedTo to restore, and pauses deep zoom while the page
        /// is not shown.
        /// </summary>
        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            imageViewer.SaveState();
            imageViewer.DeepZoomPaused = true;
        }

        #endregion

        #region POI

        private void applicationBarMenuItemExportTrackLog_Click(object sender, EventArgs e)
        {
            // An empty log produces a message and sends no email.
            if (App.TrackLogger.LogEntries.Count() == 0)
            {
                MessageBox.Show("Track log is empty", "Unable to export track log", MessageBoxButton.OK);
                return;
            }

            EmailComposeTask emailTask = new EmailComposeTask();
            // The subject carries the local date and time to the minute, in yyyy-MM-dd HH:mm form.
            emailTask.Subject = string.Format("MapSnap GPS track log {0:yyyy-MM-dd HH:mm}", DateTime.Now);
            // The GPX text goes into the email body after a line of instructions for the
            // recipient.
            emailTask.Body = "GPX track log starts below. Just copy the content below into a plain text file (we recommend using notepad) and open with your preferred mapping software\r\n" + App.TrackLogger.GetGPX();
            emailTask.Show();
        }

        /// <summary>
        /// Settings is opened without the flip animation, so no FlipIn follows on return.
        /// </summary>
        private void applicationBarMenuItemSettings_Click(object sender, EventArgs e)
        {
            Render = false;
            NavigationService.Navigate(new Uri("/Settings.xaml", UriKind.RelativeOrAbsolute));
        }

        private void applicationBarMenuItemCalibration_Click(object sender, EventArgs e)
        {
            ShowCalibrationScreen();
        }

        private void applicationBarMenuItemGpsPosition_Click(object sender, EventArgs e)
        {
            ShowGpsPositionScreen();
        }

        private void applicationBarButtonLoadImage_Click(object sender, EventArgs e)
        {
            LaunchImageLoader(true);
        }

        private void buttonPhotographMap_Click(object sender, RoutedEventArgs e)
        {
            gridLoadImageButtonContainer.Visibility = Visibility.Collapsed;
            LaunchImageLoader(false);
        }

        private void buttonLoadMap_Click(object sender, RoutedEventArgs e)
        {
            gridLoadImageButtonContainer.Visibility = Visibility.Collapsed;
            LaunchImageLoader(true);
        }

        /// <summary>
        /// Pauses deep zoom and drops all tiles before leaving, then passes the source choice
        /// through application state for the loader page. The file and folder buttons pass true and
        /// the camera buttons pass false.
        /// </summary>
        private void LaunchImageLoader(bool fromFile)
        {
            imageViewer.DeepZoomPaused = true;
            imageViewer.RemoveAllTiles();
            PhoneApplicationService.Current.State["ImageLoader_LoadFromFile"] = fromFile;
            NavigationService.Navigate(new Uri("/ImageLoader.xaml", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Turns the page from 0° to 90°, then navigates when the animation completes. The handler
        /// is declared null first so the lambda can refer to itself and detach, which stops later
        /// FlipIn animations from navigating again.
        /// </summary>
        private void FlipOutTo(Uri uri)
        {
            animatePageProjection.From = 0;
            animatePageProjection.To = 90;

            EventHandler onCompletion = null;
            onCompletion =
                (sender, e) =>
                {
                    this.NavigationService.Navigate(uri);
                    this.animatePageFlip.Completed -= onCompletion;
                };
            this.animatePageFlip.Completed += onCompletion;

            this.animatePageFlip.Begin();
        }

        /// <summary>
        /// Finishes the turn from 270° to 360°, the same facing as 0°.
        /// </summary>
        private void FlipIn()
        {
            animatePageProjection.From = 270;
            animatePageProjection.To = 360;
            animatePageFlip.Begin();
        }

        /// <summary>
        /// Opens a feedback email whose subject includes the assembly version.
        /// </summary>
        private void applicationBarMenuItemFeedback_Click(object sender, EventArgs e)
        {
            EmailComposeTask emailTask = new EmailComposeTask();
            emailTask.Subject = string.Format("MapSnap GPS {0} feedback",StaticUtils.GetAssemblyVersion());
            emailTask.To = "feedback@mail.example";
            emailTask.Show();
        }

        /// <summary>
        /// Calls to this method are kept only when DEBUG or GPS_SIMULATOR_HACK is defined; in other
        /// builds they are removed.
        /// </summary>
        [Conditional("DEBUG"), Conditional("GPS_SIMULATOR_HACK")]
        private void PrepareGPSSimulatorHack()
        {
            // Each route point is a "latitude,longitude" pair, with pairs separated by CRLF.
            string data = "-37.79553607,145.0035198\r\n";
            data += "-37.79574683,145.00372033\r\n";
            data += "-37.79555818,145.0036137\r\n";
            data += "-37.79544522,145.00335216\r\n";
            data += "-37.79638334,145.00443649\r\n";
            data += "-37.79661902,145.00439466\r\n";
            data += "-37.79783629,145.00470977\r\n";
            data += "-37.79772331,145.00489057\r\n";
            data += "-37.79753815,145.00491196\r\n";
            data += "-37.79651958,145.00671783\r\n";
            data += "-37.79636881,145.00716369\r\n";
            data += "-37.7961922,145.00723255\r\n";
            data += "-37.7958734,145.00755495\r\n";
            data += "-37.79568247,145.00796189\r\n";
            data += "-37.79557825,145.00816512\r\n";
            data += "-37.79556075,145.00895661\r\n";
            data += "-37.79604487,145.00974002\r\n";
            data += "-37.79652098,145.01053319\r\n";
            data += "-37.79659817,145.01075796\r\n";
            data += "-37.79692707,145.01068497\r\n";
            data += "-37.79711144,145.01074118\r\n";
            data += "-37.7979658,145.01036437\r\n";
            data += "-37.79804837,145.01016208\r\n";
            data += "-37.79848378,145.00998916\r\n";
            data += "-37.79888049,145.00979975\r\n";
            data += "-37.79908753,145.00979865\r\n";
            data += "-37.79965194,145.00949727\r\n";
            data += "-37.79983315,145.00948523\r\n";
            data += "-37.80035933,145.00989253\r\n";
            data += "-37.80051079,145.01007034\r\n";
            data += "-37.80090905,145.009911\r\n";
            data += "-37.80100523,145.00969685\r\n";
            data += "-37.80120285,145.00956379\r\n";
            data += "-37.80129357,145.00936191\r\n";
            data += "-37.80119342,145.00917126\r\n";
            data += "-37.80159572,145.00866658\r\n";
            data += "-37.80171895,145.0084888\r\n";
            data += "-37.8016954,145.00792751\r\n";
            data += "-37.8015214,145.0074557\r\n";
            data += "-37.80142913,145.00673932\r\n";
            data += "-37.80068589,145.00519552\r\n";
            data += "-37.80062078,145.00488881\r\n";
            data += "-37.80073541,145.00439499\r\n";
            data += "-37.80088646,145.00260395\r\n";
            data += "-37.8008277,145.00238529";

            Queue<TrackLogEntry> route = new Queue<TrackLogEntry>();
            // Removing line feeds and splitting on carriage returns leaves one pair per entry.
            // Empty entries and entries without exactly two fields are skipped, and parsing uses
            // the invariant culture so '.' is the decimal mark on any phone locale.
            string cleaned = data.Replace("\n", "");
            var lines = cleaned.Split('\r');
            foreach (var line in lines)
            {
                if (line.Length == 0) continue;
                var parts = line.Split(',');
                if (parts.Length != 2) continue;
                route.Enqueue(new TrackLogEntry(double.Parse(parts[0],CultureInfo.InvariantCulture),double.Parse(parts[1],CultureInfo.InvariantCulture),0d,DateTime.MinValue));
            }
            // A separate thread keeps the delays in FeedSimulationData off the UI thread.
            Thread t = new Thread(new ParameterizedThreadStart(FeedSimulationData));
            t.Start(route);
        }

        private void FeedSimulationData(object data)
        {
            Queue<TrackLogEntry> route = (Queue<TrackLogEntry>)data;

            // Waits ten seconds before the first point, then feeds one point per second.
            Thread.Sleep(1000 * 10);

            TrackLogEntry lastItem = TrackLogEntry.Empty;
            while (route.Count > 0)
            {

                TrackLogEntry nextItem = route.Dequeue();

                double course = 0;

                // The first point gets course 0, detected by the previous item having a zero
                // longitude.
                if (lastItem.Longitude != 0)
                {
                    // Course is measured clockwise from north: x is the longitude change and y is
                    // the scaled latitude change, and Atan2(x, y) converts them to degrees. For
                    // example, a move due east gives 90°, due south gives 180°, and due west gives
                    // −90°, which the wrap below turns into 270°.
                    double ratio = StaticUtils.GetLatLongRatio(nextItem.Latitude);
                    double x = nextItem.Longitude - lastItem.Longitude;
                    double y = ratio * (nextItem.Latitude - lastItem.Latitude);
                    course = Math.Atan2(x, y) * 180 / Math.PI;
                    if (course < 0) course += 360;
                }


                // Updates are marshalled to the UI thread and call the viewer and track logger
                // handlers directly, so this page's own gpsWatcher_PositionChanged is not called.
                // nextItem and course are declared inside the loop, so each queued action captures
                // its own values.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The GeoCoordinate arguments are latitude, longitude, altitude, horizontal
                    // accuracy, vertical accuracy, speed and course, with the current time as the
                    // timestamp.
                    GeoPositionChangedEventArgs<GeoCoordinate> args = new GeoPositionChangedEventArgs<GeoCoordinate>(new GeoPosition<GeoCoordinate>(DateTime.Now, new GeoCoordinate(nextItem.Latitude, nextItem.Longitude, 10, 10, 10, 10, course)));
                    imageViewer.gpsWatcher_PositionChanged(this, args);
                    App.TrackLogger.gps_LocationChanged(this, args);
                }));

                // Becomes the reference for the next point's course.
                lastItem = nextItem;
                Thread.Sleep(1000);
            }
        }
        #endregion
    }
}
