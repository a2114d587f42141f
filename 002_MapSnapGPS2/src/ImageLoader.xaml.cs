using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Info;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework.Media;
using System.Windows.Threading;

namespace MapSnapGPS2
{
    public partial class ImageLoader : PhoneApplicationPage
    {
        PhotoChooserTask photoSelector;
        CameraCaptureTask cameraCapture;
        string imageFileName;
        Stream imageStream;

        WriteableBitmap fullImage;

        bool stopCachingTiles;
        object cachingTilesLock = new object();

        public ImageLoader()
        {
            InitializeComponent();
            photoSelector = new PhotoChooserTask();
            photoSelector.ShowCamera = false;
            photoSelector.Completed += 
                new EventHandler<PhotoResult>(photoSelector_Completed);

            cameraCapture = new CameraCaptureTask();
            cameraCapture.Completed += 
                new EventHandler<PhotoResult>(cameraCapture_Completed);
        }

        /// <summary>
        /// Runs when the photo chooser returns. A cancelled or failed pick still marks a new image
        /// in page state before going back.
        /// </summary>
        void photoSelector_Completed(object sender, PhotoResult e)
        {
            if (e.TaskResult != Microsoft.Phone.Tasks.TaskResult.OK)
            {
                GoBackSafe();
                return;
            }

            imageFileName = e.OriginalFileName;
            imageStream = e.ChosenPhoto;

            // Without both a file name and a stream there is nothing to cache, so this goes to the
            // main page instead of back.
            if (imageFileName == null || imageStream == null)
            {
                Dispatcher.BeginInvoke(() =>
                    NavigationService.Navigate(new System.Uri("/MainPage.xaml", 
                        UriKind.Relative)));
                return;
            }

            // Show progress bar for loading big jpegs
            progressBar.IsIndeterminate = true;

            // Deferred so the indeterminate progress bar can be shown before the blocking JPEG
            // decode starts.
            Dispatcher.BeginInvoke(()=>StartImageLoader());
        }

        /// <summary>
        /// Decodes at full resolution only when the EnableDeepZoom setting is present and true.
        /// Otherwise fullImage stays null and the photo is cached as is.
        /// </summary>
        void StartImageLoader()
        {
            bool enableDeepZoom = IsolatedStorageSettings.ApplicationSettings.Contains("EnableDeepZoom")
                && (bool)IsolatedStorageSettings.ApplicationSettings["EnableDeepZoom"];

            try
            {
                // If the user has not disabled oversized images 
                if (enableDeepZoom)
                {
                    fullImage = PictureDecoder.DecodeJpeg(imageStream);
                }
            }
            catch (Exception)
            {
                // After this message fullImage is still null, so the code below takes the
                // standard-resolution path.
                MessageBox.Show("Unable to load oversized image. Press OK to load the "+
                    "image at standard resolution", "Error loading oversized image", 
                    MessageBoxButton.OK);
            }

            var devTotalMemory =
                (long)Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("ApplicationCurrentMemoryUsage");

            // The pixel product is an int. For example, 4000 x 3000 is 12,000,000, which is over
            // the 10,000,000 limit and triggers the warning.
            if (fullImage != null && fullImage.PixelHeight * fullImage.PixelWidth > 10000000)
            {
                MessageBoxResult res =
                    MessageBox.Show("This image is more than 10 megapixels in size, and probably "
                    + "won't load successfully. Press ok to try anyway (MapSnap GPS may crash), "
                    + "or press cancel to load the image at standard resolution",
                    "Very large image", MessageBoxButton.OKCancel);
                if (res == MessageBoxResult.Cancel)
                {
                    fullImage = null;
                }
            }
            

            progressBar.IsIndeterminate = false;

            // If the image is not bigger than the maximum texture size, then exit
            if (fullImage == null || (fullImage.PixelWidth <= Constants.MaximumTextureSize &&
                fullImage.PixelHeight <= Constants.MaximumTextureSize))
            {
                DeleteTiles();
                App.CacheFile(imageFileName, imageStream);
                GoBackSafe();
                return;
            }
            
            // The image must be in the visual tree and laid out before tiles can be rendered from
            // it. ContinueLoading is queued to run after that layout pass.
            image.Source = fullImage;

            Dispatcher.BeginInvoke(new Action(() => ContinueLoading()));            
        }

        /// <summary>
        /// Marks a new image in page state and then goes back. Errors from GoBack are swallowed,
        /// for example when there is no back entry.
        /// </summary>
        void GoBackSafe()
        {
            // State.Add throws if the key already exists, so this must run at most once per page
            // instance.
            PhoneApplicationService.Current.State.Add("NewImage", true);

            Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        NavigationService.GoBack();
                    }
                    catch(Exception)
                    {
                    }
                });
        }

        void cameraCapture_Completed(object sender, PhotoResult e)
        {
            if (e.TaskResult != Microsoft.Phone.Tasks.TaskResult.OK)
            {
                GoBackSafe();
                return;
            }

            imageFileName = e.OriginalFileName;
            imageStream = e.ChosenPhoto;

            // Saving the captured photo to the media library is best effort. A failure still lets
            // the image load.
            try
            {
                using (var mediaLibrary = new MediaLibrary())
                {
                    string pictureName = string.Format("MapSnap GPS {0:yyyy-MM-dd HH-mm-ss}",
                        DateTime.Now);
                    mediaLibrary.SavePicture(pictureName, e.ChosenPhoto);
                }
            }
            catch (Exception)
            {
            }

            // The save has read the photo, so the loader reads it again from its start.
            imageStream.Seek(0, SeekOrigin.Begin);
            StartImageLoader();
        }

        /// <summary>
        /// Runs on a worker thread. Every access to UI objects, including the bitmap, is marshalled
        /// through Dispatcher.Invoke. Back navigation sets stopCachingTiles to end the loops early.
        /// </summary>
        void CacheTiles()
        {
            stopCachingTiles = false;

            // Caching wide images is flakey sometimes, better to have a mutex
            lock (cachingTilesLock)
            {
                // The displayed image is scaled down to fit the screen. Rendering it at
                // 1/scaleFactor brings it back to full pixel size. For example, a 4000 px wide
                // image shown 480 px wide gives 0.12, so each tile is rendered at about 8.33x.
                double scaleFactor = Dispatcher.Invoke<Image, double>(GetScaleFactor, image);

                int fullWidth = Dispatcher.Invoke<int>
                    (() => fullImage.PixelWidth);

                int fullHeight = Dispatcher.Invoke<int>
                    (() => fullImage.PixelHeight);

                // Get the scale transform. The scale factor is smaller than
                // 1, so we have to take the inverse to scale up
                ScaleTransform scale = Dispatcher.Invoke<ScaleTransform>(() =>
                                            new ScaleTransform()
                                            {
                                                ScaleX = 1 / scaleFactor,
                                                ScaleY = 1 / scaleFactor
                                            });

                // We have to translate the image when writing the tiles
                TranslateTransform translate = Dispatcher.Invoke<TranslateTransform>(() =>
                    new TranslateTransform());

                // Save important image data so that we can reconstruct the image later on
                IsolatedStorageSettings.ApplicationSettings["ImageFullSize"] =
                    new Size(fullWidth, fullHeight);
                // ImageFullSize is saved before any tile exists. DeleteTiles removes it together
                // with the tiles.
                IsolatedStorageSettings.ApplicationSettings.Save();

                // Get the number of tiles we need
                int tilesX = (int)Math.Ceiling((double)fullWidth /
                    Constants.TileWidthPixels);
                // Tiles are square, so TileWidthPixels is also used for the height. The last row
                // and column may cover empty area.
                int tilesY = (int)Math.Ceiling((double)fullHeight /
                    Constants.TileWidthPixels);

                // Update the progress bar
                Dispatcher.Invoke(() =>
                {
                    // One progress step per tile, matching the increments inside the loop.
                    progressBar.Maximum = tilesX * tilesY;
                    progressBar.Value = 0;
                });

                // Create storage for the tile
                WriteableBitmap tile = Dispatcher.Invoke(() => new
                        WriteableBitmap(Constants.TileWidthPixels,
                        Constants.TileWidthPixels));

                // Split the image into tiles
                for (int x = 0; x < fullWidth && !stopCachingTiles; x += Constants.TileWidthPixels)
                {
                    for (int y = 0; y < fullHeight && !stopCachingTiles; y += Constants.TileWidthPixels)
                    {
                        // Need to render the image on the dispatcher thread
                        Dispatcher.Invoke(() =>
                        {
                            TransformGroup group = new TransformGroup();

                            // First need to translate back to the correct location
                            translate.X = -x;
                            translate.Y = -y;

                            // Next need to scale up so that we capture the full resolution
                            group.Children.Add(scale);
                            group.Children.Add(translate);

                            // Draw the image onto the tile
                            tile.Render(image, group);
                            tile.Invalidate();


                        });
                        using (var userStore = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            // The file name holds the pixel offsets, for example Tile_1024_0.
                            // DeleteTiles relies on the "Tile" prefix.
                            using (var fileStream = userStore.OpenFile(
                                string.Format("Tile_{0}_{1}", x, y),
                                FileMode.Create, FileAccess.Write, FileShare.Read))
                            {
                                // The jpeg has to be saved on the dispatcher thread
                                Dispatcher.Invoke(() => tile.SaveJpeg(fileStream, tile.PixelWidth,
                                    tile.PixelHeight, 0, 100));

                                fileStream.Flush();
                                fileStream.Close();
                            }
                        }
                        Dispatcher.Invoke(() => progressBar.Value++);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the smaller axis ratio because the image is shown uniformly fitted inside the
        /// control.
        /// </summary>
        double GetScaleFactor(Image image)
        {
            double hScale = image.ActualWidth / fullImage.PixelWidth;
            double vScale = image.ActualHeight / fullImage.PixelHeight;
            return Math.Min(hScale, vScale);
        }

        protected override void OnNavigatingFrom(System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
            // Clears the request key so that coming back to this page later does not repeat the
            // pick.
            PhoneApplicationService.Current.State.Remove("ImageLoader_LoadFromFile");
            base.OnNavigatingFrom(e);
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Disable idle detection while we're loading an image
            // Selecting an image can take a long time because we load the back page
            PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;

            // True opens the photo chooser and false opens the camera. The key is absent when the
            // chooser or camera returns here, and their Completed handlers carry on from there.
            object loadFromFile;
            if (!PhoneApplicationService.Current.State.TryGetValue("ImageLoader_LoadFromFile", out loadFromFile))
                return;

            // Redirect back if invalid input was passed
            if (loadFromFile == null)
            {
                Dispatcher.BeginInvoke(() =>
                    NavigationService.Navigate(new System.Uri("/MainPage.xaml",
                    UriKind.Relative)));
                return;
            }

            bool res = (bool)loadFromFile;

            // Either show a camera or a file chooser
            if (res)
            {
                photoSelector.Show();
            }
            else
            {
                cameraCapture.Show();
            }
        }

        /// <summary>
        /// Reloads the cached LastFile into memory. It does nothing when no cached file exists.
        /// </summary>
        void LoadImageFromFile()
        {
            // Load the image
            MemoryStream imageMemStream;
            using (IsolatedStorageFile userStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // If there is no cached image file, then return
                if (!userStore.FileExists("LastFile"))
                {
                    return;
                }

                using (var fileStream = userStore.OpenFile(
                    "LastFile", FileMode.Open, FileAccess.Read))
                {
                    byte[] tmp = new byte[fileStream.Length];
                    // A single Read is assumed to fill the whole buffer.
                    fileStream.Read(tmp, 0, tmp.Length);
                    imageMemStream = new MemoryStream(tmp);
                }
            }

            imageStream = imageMemStream;
            imageFileName = "Dummy";

            StartImageLoader();
        }

        private void image_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            
        }

        /// <summary>
        /// Tiling runs on its own thread to keep the UI responsive. The bitmap references are
        /// released and memory is collected before caching, because the full-resolution image is
        /// large.
        /// </summary>
        void ContinueLoading()
        {
            // After layout has been updated, cache the tiles to isolated storage in a seperate
            // thread
            if (image.Source != null)
            {
                ParameterizedThreadStart thrInfo =
                        new ParameterizedThreadStart(x =>
                        {
                            DeleteTiles();
                            CacheTiles();
                            Dispatcher.BeginInvoke(() =>
                            {
                                fullImage = null;
                                image.Source = null;

                                // Frees the decoded full-size bitmap before CacheFile reads the
                                // stream, so peak memory stays lower.
                                GC.Collect();
                                GC.WaitForPendingFinalizers();

                                // Back has already left the page and cancelled the load, so
                                // nothing is cached and there is no second GoBack.
                                if (stopCachingTiles)
                                    return;

                                App.CacheFile(imageFileName, imageStream);
                                GoBackSafe();
                            });
                        });
                Thread loadImg = new Thread(thrInfo);
                loadImg.Start();
            }
        }

        /// <summary>
        /// Deletes the cached tiles from isolated storage
        /// </summary>
        void DeleteTiles()
        {
            try
            {
                IsolatedStorageSettings.ApplicationSettings.Remove("ImageFullSize");
                IsolatedStorageSettings.ApplicationSettings.Save();

                using (var userStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Delete any existing tiles
                    var tiles = userStore.GetFileNames().Where(x => x.StartsWith("Tile")).ToArray();

                    foreach (var tile in tiles)
                    {
                        userStore.DeleteFile(tile);
                    }
                }
            }
            catch (Exception)
            {
                // If there are no tiles, then file.GetFileNames() throws an exception
                return;
            } 
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // Signals the worker to stop. The cleanup thread waits on the same lock, so the tiles
            // are deleted only after the current tile has finished writing.
            stopCachingTiles = true;
            new Thread(new ParameterizedThreadStart(x =>
            {
                // Delete the images after the caching thread is finished
                lock (cachingTilesLock)
                {
                }
                DeleteTiles();
            })).Start();
            
            base.OnBackKeyPress(e);
        }
    }
}
