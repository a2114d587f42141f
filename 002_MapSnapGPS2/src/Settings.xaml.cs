/*
 * Shows and edits three stored preferences (distance units, running under the lock screen and deep
 * zoom), kept in the application's isolated-storage settings dictionary. The constructor fills the
 * controls from the dictionary while the loading flag is set, so the checkbox handlers ignore
 * those programmatic changes. After that, each handler writes its key straight into the dictionary
 * and marks the page dirty. Changes are only saved to storage when the user navigates away. At
 * that point, if run under lock is on, idle detection is also turned off.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;
using System.Device.Location;
using Microsoft.Phone.Tasks;
using System.Windows.Resources;
using Microsoft.Phone.Shell;
using System.Runtime.Serialization.Json;

namespace MapSnapGPS2
{
    public partial class Settings : PhoneApplicationPage
    {
        /// <summary>
        /// Set by every handler that writes a setting; read on navigation to decide whether to
        /// save.
        /// </summary>
        bool isDirty = false;
        /// <summary>
        /// Stays true until the constructor finishes, so the checkbox handlers skip the IsChecked
        /// changes made by trial-mode setup and LoadSettings.
        /// </summary>
        bool loading = true;

        public Settings()
        {
            InitializeComponent();

            // In trial mode both options are greyed out; the IsChecked changes here happen while
            // loading is true, so nothing is stored.
            if (StaticUtils.TrialMode)
            {
                checkBoxRunUnderLock.IsEnabled = false;
                checkBoxRunUnderLock.IsChecked = false;

                checkBoxEnableExperimentalDeepZoom.IsEnabled = false;
                checkBoxEnableExperimentalDeepZoom.IsChecked = false;
            }

            LoadSettings();

            textBlockApplicationVersion.Text = String.Format("MapSnap GPS version {0}", StaticUtils.GetAssemblyVersion());
            loading = false;
        }

        void LoadSettings()
        {
            // A missing key counts as metres, and any stored value other than "metres" selects
            // miles.
            if (!IsolatedStorageSettings.ApplicationSettings.Contains("DistanceUnits") ||
                (string)IsolatedStorageSettings.ApplicationSettings["DistanceUnits"] == "metres")
            {
                radioButtonMetres.IsChecked = true;
            }
            else
            {
                radioButtonMiles.IsChecked = true;
            }
            if (IsolatedStorageSettings.ApplicationSettings.Contains("RunUnderLock") &&
                (bool)IsolatedStorageSettings.ApplicationSettings["RunUnderLock"])
            {
                checkBoxRunUnderLock.IsChecked = true;
            }
            else
            {
                checkBoxRunUnderLock.IsChecked = false;
            }
            if (IsolatedStorageSettings.ApplicationSettings.Contains("EnableDeepZoom") &&
                (bool)IsolatedStorageSettings.ApplicationSettings["EnableDeepZoom"])
            {
                checkBoxEnableExperimentalDeepZoom.IsChecked = true;
            }
            else
            {
                checkBoxEnableExperimentalDeepZoom.IsChecked = false;
            }
            // The radio handlers have no loading check, so selecting a button above can run them
            // and mark the page dirty; clearing the flag means simply opening the page does not
            // cause a save.
            isDirty = false;
        }

        private void radioButtonMetres_Checked(object sender, RoutedEventArgs e)
        {
            IsolatedStorageSettings.ApplicationSettings["DistanceUnits"] = "metres";
            isDirty = true;
        }

        private void radioButtonMiles_Checked(object sender, RoutedEventArgs e)
        {
            IsolatedStorageSettings.ApplicationSettings["DistanceUnits"] = "miles";
            isDirty = true;
        }

        protected override void OnNavigatingFrom(System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            if (isDirty)
            {
                // The handlers only change the in-memory dictionary; this call writes it to
                // storage.
                IsolatedStorageSettings.ApplicationSettings.Save();

                bool runUnderLock = IsolatedStorageSettings.ApplicationSettings.Contains("RunUnderLock") &&
                    (bool)IsolatedStorageSettings.ApplicationSettings["RunUnderLock"];
                // Idle detection is only switched from enabled to disabled here, never back,
                // because the platform does not allow re-enabling it while the app runs; hence
                // turning the option off takes effect only after a restart.
                if (PhoneApplicationService.Current.ApplicationIdleDetectionMode == IdleDetectionMode.Enabled)
                {
                    if (runUnderLock)
                    {
                        PhoneApplicationService.Current.ApplicationIdleDetectionMode = IdleDetectionMode.Disabled;
                    }
                }
            }
        }

        private void checkBoxRunUnderLock_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) state is ignored, so the bool cast at the end always has a
            // value.
            if (loading || checkBoxRunUnderLock.IsChecked == null)
            {
                return;
            }

            if (checkBoxRunUnderLock.IsChecked != null && checkBoxRunUnderLock.IsChecked.Value)
            {
                // Turning the option on needs confirmation; on cancel the box is unchecked and
                // this pass stores nothing, though the uncheck raises the box's events again and,
                // if this handler is attached, that pass stores false.
                MessageBoxResult r = MessageBox.Show("If \"run under lock\" is activated, this app will continue to run if you press the power button while the app is active.\r\nThis can cause your battery to run flat if not used carefully.",
                    "Run under lock", MessageBoxButton.OKCancel);
                if (r != MessageBoxResult.OK)
                {
                    checkBoxRunUnderLock.IsChecked = false;
                    return;
                }
            }

            // Read before the new value is stored, so the restart notice appears only when the
            // option goes from on to off.
            bool previousRunUnderLock = IsolatedStorageSettings.ApplicationSettings.Contains("RunUnderLock") &&
                                  (bool)IsolatedStorageSettings.ApplicationSettings["RunUnderLock"];

            if (checkBoxRunUnderLock.IsChecked != null && !checkBoxRunUnderLock.IsChecked.Value)
            {
                if (previousRunUnderLock)
                {
                    MessageBox.Show("Run under lock will be disabled next time MapSnap GPS is restarted",
                                    "Run under lock", MessageBoxButton.OK);
                }
            }
            
            IsolatedStorageSettings.ApplicationSettings["RunUnderLock"] = (bool)checkBoxRunUnderLock.IsChecked;
            isDirty = true;
        }

        private void checkBoxEnableExperimentalDeepZoom_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (loading || checkBoxEnableExperimentalDeepZoom.IsChecked == null)
            {
                return;
            }

            // Same confirm-or-revert flow as run under lock; declining unchecks the box and stores
            // nothing here.
            if (checkBoxEnableExperimentalDeepZoom.IsChecked != null && checkBoxEnableExperimentalDeepZoom.IsChecked.Value)
            {
                MessageBoxResult r = MessageBox.Show(
                    "If experimental deep zoom is activated, MapSnap GPS will be able to load images at higher than the system limit of 2048x2048. However, this will significantly increase the time taken when photographing a map or initially loading a map from file. Also, some very large images may still be impossible to load at more than the standard resolution.\r\nNote: you will need to reopen the current map to create the deep zoom tiles.\r\n\r\nPlease keep in mind that this is a work in progress, so please contact the developer via \"feedback and support\" if you have any problems or suggestions.",
                    "Experimental deep zoom", MessageBoxButton.OKCancel);
                if (r != MessageBoxResult.OK)
                {
                    checkBoxEnableExperimentalDeepZoom.IsChecked = false;
                    return;
                }
            }

            // Unlike run under lock, switching this off shows no restart notice.
            IsolatedStorageSettings.ApplicationSettings["EnableDeepZoom"] = (bool)checkBoxEnableExperimentalDeepZoom.IsChecked;
            isDirty = true;
        }
    }
}
