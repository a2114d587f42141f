/*
 * Keeps the app-wide state in static fields: the GPS watcher, the track logger, the loaded map
 * bitmap and the Scaler that relates map pixels to locations. The constructor runs
 * InitializePhoneApplication, which builds the frame and calls Initialise. Initialise starts the
 * GPS watcher, wraps it in a TrackLogger and reloads the last map kept in isolated storage. A
 * newly chosen map goes through CacheFile, which stores its bytes, clears the track log and hands
 * the stream to LoadImage. LoadImage decodes the bitmap, builds a Scaler keyed by file name and
 * checksum, restores any saved calibration and raises ImageLoaded. The track log is saved on
 * deactivation and closing.
 */
#define RECORD_EVENT_LOG

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Resources;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using System.Device.Location;
using System.Diagnostics;

namespace MapSnapGPS2
{
    public partial class App : Application
    {
        /// <summary>
        /// Raised at the end of a successful LoadImage, after Image and Scaler have been replaced,
        /// so handlers can read both; it is not raised when loading runs out of memory.
        /// </summary>
        public static event EventHandler<ImageLoadedEventArgs> ImageLoaded;

        /// <summary>
        /// Collects LogLine messages in memory, each one preceded by a CR/LF pair.
        /// </summary>
        private static string eventLog = "";

        private static TrackLogger _trackLogger;
        private static Scaler _scaler;
        private static System.Windows.Media.Imaging.WriteableBitmap _image;
        /// <summary>
        /// True only while saved calibration is being pushed into a new Scaler, so _scaler_Scaled
        /// does not write the same data straight back to storage.
        /// </summary>
        private static bool loadingCalibrationData;

        public App()
        {
            // Global handler for uncaught exceptions. 
            UnhandledException += Application_UnhandledException;

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();
        }

        /// <summary>
        /// Null until a map has loaded; each successful LoadImage replaces it with a new instance.
        /// </summary>
        internal static Scaler Scaler
        {
            get
            {
                return _scaler;
            }
        }

        internal static TrackLogger TrackLogger
        {
            get
            {
                return _trackLogger;
            }
        }

        internal static System.Windows.Media.Imaging.WriteableBitmap Image
        {
            get
            {
                return _image;
            }
        }

        /// <summary>
        /// Taken from the "ImageFullSize" setting during LoadImage, or Size.Empty when that setting
        /// is absent.
        /// </summary>
        internal static Size ImageFullSize
        {
            get
            {
                return _imageFullSize;
            }
        }

        internal static GeoCoordinateWatcher GpsWatcher
        {
            get
            {
                return _gpsWatcher;
            }
        }

        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            if (StaticUtils.TrialMode)
            {
                MessageBox.Show("MapSnap GPS is running in trial mode. The app is fully functional, except for the following:\r\n\r\n" +
                                "    • Maps are black and white\r\n" +
                                "    • Calibration data will be lost\r\n" +
                                "      when a new map is loaded\r\n" +
                                "    • GPX export is disabled\r\n" +
                                "    • \"Run under lock\" is disabled\r\n" +
                                "    • Experimental deep zoom is disabled", "Trial mode", MessageBoxButton.OK);
            }
        }

        private void Application_Activated(object sender, ActivatedEventArgs e)
        {

        }

        /// <summary>
        /// The watcher is started before the TrackLogger receives it, and the cached map is loaded
        /// last, so Scaler and Image may still be null afterwards if nothing was cached.
        /// </summary>
        private static void Initialise()
        {
            _gpsWatcher = new GeoCoordinateWatcher(GeoPositionAccuracy.High);
            _gpsWatcher.Start();
            _trackLogger = new TrackLogger(_gpsWatcher);
            LoadFileFromCache();
            // A missing "RunUnderLock" setting counts as false, leaving idle detection enabled;
            // Disabled lets the app keep running under the lock screen.
            var runUnderLock = IsolatedStorageSettings.ApplicationSettings.Contains("RunUnderLock") && (bool)IsolatedStorageSettings.ApplicationSettings["RunUnderLock"];
            PhoneApplicationService.Current.ApplicationIdleDetectionMode = runUnderLock ? IdleDetectionMode.Disabled : IdleDetectionMode.Enabled;
        }

        /// <summary>
        /// Called on both deactivation and closing; the null check covers the app being left before
        /// Initialise has created the logger.
        /// </summary>
        private void SaveDynamicObjects()
        {
            // Save current track log
            if (_trackLogger != null)
            {
                _trackLogger.Save();
            }
        }

        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            SaveDynamicObjects();
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            SaveDynamicObjects();
        }

        private void RootFrame_NavigationFailed(object sender, System.Windows.Navigation.NavigationFailedEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                System.Diagnostics.Debugger.Break();
            }
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                System.Diagnostics.Debugger.Break();
            }
        }

        /// <summary>
        /// Conditional is evaluated where the call is compiled: calls in this file are kept because
        /// RECORD_EVENT_LOG is defined at the top, while calls in other files are removed unless
        /// those files define DEBUG or RECORD_EVENT_LOG.
        /// </summary>
        [Conditional("RECORD_EVENT_LOG")]
        [Conditional("DEBUG")]
        public static void LogLine(string message)
        {
            eventLog = eventLog + "\r\n" + message;
        }

        [Conditional("DEBUG")]
        [Conditional("RECORD_EVENT_LOG")]
        public static void LogLine(string message, params object[] p)
        {
            // Formats with the current culture and then appends the result through the
            // single-argument overload.
            LogLine(string.Format(message, p));
        }

        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new PhoneApplicationFrame();
            // The frame becomes the root visual only on its first navigation, and that handler
            // then removes itself.
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            // Frame obscure and unobscure events are re-raised through the static Obscured and
            // Unobscured events further down.
            RootFrame.Obscured += new EventHandler<ObscuredEventArgs>(RootFrame_Obscured);
            RootFrame.Unobscured += new EventHandler(RootFrame_Unobscured);

            // Initialise the scaler, GPS etc.
            Initialise();

            // Ensure we don't initialize again
            phoneApplicationInitialized = true;
        }

        /// <summary>
        /// Passes the frame as sender; nothing happens when no handler is attached.
        /// </summary>
        void RootFrame_Unobscured(object sender, System.EventArgs e)
        {
            if (Unobscured != null)
            {
                Unobscured(sender, e);
            }
        }

        void RootFrame_Obscured(object sender, ObscuredEventArgs e)
        {
            if (Obscured != null)
            {
                Obscured(sender, e);
            }
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion

        public PhoneApplicationFrame RootFrame { get; private set; }

        public static event EventHandler<ObscuredEventArgs> Obscured;
        public static event EventHandler Unobscured;

        /// <summary>
        /// firstLoad is true only when the call comes from CacheFile, and it is passed on in
        /// ImageLoadedEventArgs.
        /// </summary>
        private static void LoadImage(string fileName, Stream imageStream, bool firstLoad = false)
        {
            // Get the current image CRCs, in case this map is being reloaded.
            byte[] buffer = new byte[imageStream.Length];
            // The whole stream is read into memory to compute the checksum, then rewound so
            // ImageFromStream decodes from the first byte.
            imageStream.Read(buffer, 0, buffer.Length);
            imageStream.Seek(0, SeekOrigin.Begin);
            var crcGenerator = new CRCGenerator();
            // Joins two CRCs of the same bytes, taken with arguments 1 and 9, using the invariant
            // culture. Together with the file name, this string identifies the map for its
            // calibration data.
            var mapImageCRC = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}", crcGenerator.GetCRC(buffer, (uint)1), crcGenerator.GetCRC(buffer, (uint)9));

            // The previous bitmap is dropped and collected before the new one is decoded, so both
            // are not held in memory at once.
            if (_image != null)
            {
                _image = null;
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            
            // The full size has to be known before the memory estimate below, which depends on it.
            if (IsolatedStorageSettings.ApplicationSettings.Contains("ImageFullSize"))
            {
                _imageFullSize = (Size)IsolatedStorageSettings.ApplicationSettings["ImageFullSize"];
            }
            else
            {
                _imageFullSize = Size.Empty;
            }

            try
            {
                long usedMemory = (long)DeviceExtendedProperties.GetValue("ApplicationCurrentMemoryUsage");
                long totalMemory = (long)DeviceExtendedProperties.GetValue("DeviceTotalMemory");
                var imageTextureSize = StaticUtils.GetTextureSize(ImageFullSize);
                double expectedMemoryDelta = 0;
                if (!imageTextureSize.IsEmpty)
                {
                    // The estimate is four bytes per texture pixel; a 2048 × 2048 texture gives
                    // 16,777,216 bytes, or 16 MB. An empty texture size adds nothing.
                    expectedMemoryDelta = imageTextureSize.Width * imageTextureSize.Height * 4;
                }

                // 94371840 is 90 × 1024 × 1024. With 80 MB already in use, that 16 MB texture
                // would give 96 MB and trigger the same handling as a real decode failure.
                if (usedMemory + expectedMemoryDelta > 94371840) // Limit arbitrarily set to 90 MB
                {
                    throw new OutOfMemoryException();
                }

                _image = ImageFromStream(imageStream);
            }
            catch (OutOfMemoryException)
            {
                MessageBox.Show("MapSnap GPS ran out of memory loading the image. Please restart the app.\r\n" +
                                "Note that all deep zoom tiles were successfully loaded, and deep zoom will be active after the restart.", "Out of memory", MessageBoxButton.OK);
                // On this path _image stays null, the previous Scaler remains in place and
                // ImageLoaded is not raised.
                return;
            }
            
            if (IsolatedStorageSettings.ApplicationSettings.Contains("ImageFullSize"))
            {
                _imageFullSize = (Size)IsolatedStorageSettings.ApplicationSettings["ImageFullSize"];
            }
            else
            {
                _imageFullSize = Size.Empty;
            }
            // The Scaler is built from the decoded pixel dimensions, not from ImageFullSize.
            _scaler = new Scaler(_image.PixelWidth, _image.PixelHeight, fileName, mapImageCRC);
     
            // Verify whether additional calibration data exists, and load it if so.
            List<PixelLocation> addedPixelLocations;
            PixelScale pixelScale;
            // Saved calibration is looked up by file name, checksum and pixel size, so a different
            // image saved under the same name does not match.
            if (MapCalibrationDataUtils.GetCalibrationDataForMap(fileName, mapImageCRC, _image.PixelWidth, _image.PixelHeight, out addedPixelLocations, out pixelScale))
            {
                loadingCalibrationData = true;
                _scaler.SetLocations(addedPixelLocations);
                _scaler.AddScale(pixelScale);
                loadingCalibrationData = false;
            }

            // The handler is attached only after the saved calibration has been restored, so later
            // scale changes are written back through SaveData.
            _scaler.Scaled += new ScaledHandler(_scaler_Scaled);

            if (ImageLoaded != null)
            {
                ImageLoaded(Application.Current, new ImageLoadedEventArgs(firstLoad));
            }
        }
        
        /// <summary>
        /// Ignores both location flags and saves on any scale change that happens outside a
        /// calibration restore.
        /// </summary>
        private static void _scaler_Scaled(bool located, bool wasPreviouslyLocated)
        {
            if (!loadingCalibrationData)
            {
                _scaler.SaveData();
            }
        }
        
        /// <summary>
        /// Both the "FileName" setting and the "LastFile" file must exist, or the method returns
        /// without loading anything. Any exception during loading is shown in a message box
        /// together with its stack trace.
        /// </summary>
        internal static void LoadFileFromCache()
        {
            try
            {
                string fileName;
                if (!IsolatedStorageSettings.ApplicationSettings.TryGetValue("FileName", out fileName))
                {
                    return;
                }
                using (var iso = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!iso.FileExists("LastFile"))
                    {
                        return;
                    }
                    using (var stream = iso.OpenFile("LastFile", FileMode.Open, FileAccess.Read))
                    {
                        LoadImage(fileName, stream);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + ": " + ex.StackTrace, "Image load error", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// The decoded BitmapImage is copied into a WriteableBitmap, whose PixelWidth and
        /// PixelHeight then size the Scaler.
        /// </summary>
        private static System.Windows.Media.Imaging.WriteableBitmap ImageFromStream(Stream imageStream)
        {
            System.Windows.Media.Imaging.BitmapImage bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.SetSource(imageStream);
            var result = new System.Windows.Media.Imaging.WriteableBitmap(bitmap);
            return result;
        }

        /// <summary>
        /// The stream must support Length and Position. The name is stored first, then the bytes
        /// overwrite "LastFile", so the next launch reloads this map through LoadFileFromCache.
        /// </summary>
        internal static void CacheFile(string fileName, Stream stream)
        {
            // Cache
            IsolatedStorageSettings.ApplicationSettings["FileName"] = fileName;
            byte[] fileContents = new byte[stream.Length];
            stream.Position = 0;
            stream.Read(fileContents, 0, fileContents.Length);
            using(var isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication()) {
                using(var s = isolatedStorageFile.OpenFile("LastFile", FileMode.Create, FileAccess.Write, FileShare.Read)) {
                    s.Write(fileContents, 0, fileContents.Length);
                    s.Flush();
                    s.Close();
                }
            }
            // Reading the bytes moved the stream to its end, so it is rewound for LoadImage, which
            // reads from the current position.
            stream.Position = 0;

            // The track recorded against the previous map is discarded before the new map loads.
            TrackLogger.Clear();

            // Load
            LoadImage(fileName, stream, true);
        }

        private static System.Device.Location.GeoCoordinateWatcher _gpsWatcher;
        private static Size _imageFullSize = Size.Empty;
    }

    /// <summary>
    /// FirstLoad separates a map newly chosen through CacheFile (true) from one restored from the
    /// cache at startup (false).
    /// </summary>
    public class ImageLoadedEventArgs : EventArgs
    {
        private bool _firstLoad;

        public bool FirstLoad { get { return _firstLoad; } }

        public ImageLoadedEventArgs(bool firstLoad)
        {
            _firstLoad = firstLoad;
        }
    }
}
