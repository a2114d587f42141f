/*
 * Displays a map image that can be panned, pinched and rotated, with a GPS location marker,
 * track-log lines, a preview window and full-resolution tiles that load as the user zooms in.
 * Touch gestures, map-mode changes and GPS fixes all edit a preview set of rotate, scale and
 * translate transforms, mostly through CentreOn. ApplyPreviewTransforms then constrains that set
 * and copies it into the committed set, which the image container and the track paths share.
 * LoadImage must run first, since it creates the transforms; until then the marker, centring and
 * commit methods return early. Tile passes run on background threads, one at a time under
 * loadingTilesLock, can be halted through stopTileLoader, and do their UI work through the
 * dispatcher. The view, mode and last fix can be saved to and restored from the phone's
 * application state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Device.Location;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Shell;
using Path = System.Windows.Shapes.Path;

namespace MapSnapGPS2
{
    public partial class ImageViewer : UserControl
    {
        /// <summary>
        /// Raised with the new ScaleX from ApplyPreviewTransforms when the committed scale differs
        /// from the previous one, and from RestoreState.
        /// </summary>
        public event EventHandler<ZoomLevelChangedEventArgs> ZoomLevelChanged;
        /// <summary>
        /// Raised by the RotationDegrees setter with the new preview angle, and by RestoreState
        /// with the restored angle.
        /// </summary>
        public event EventHandler<RotatedEventArgs> Rotated;

        /// <summary>
        /// A flags value: the code adds and strips members with | and &amp; ~, so a lock flag and
        /// an orientation flag are held together.
        /// </summary>
        private MapMode mapMode = MapMode.MapOrientation;
        /// <summary>
        /// Committed view transforms, applied to imageContainer and shared with the track-log
        /// paths. In this group's order a point is rotated, then scaled, then translated.
        /// </summary>
        private TransformGroup imageTransforms;
        private TranslateTransform imageTranslate;
        private ScaleTransform imageScale;
        private RotateTransform imageRotate;

        /// <summary>
        /// Working copies of the committed transforms. Gestures and mode changes edit these, and
        /// ApplyPreviewTransforms constrains them and copies them into the committed set.
        /// </summary>
        private TransformGroup imageTransformsPreview;
        private TranslateTransform imageTranslatePreview;
        private RotateTransform imageRotatePreview;
        private ScaleTransform imageScalePreview;

        /// <summary>
        /// Ratio of the full-size image width to the displayed image width, or 1 when there is no
        /// full-size image. It caps pinch zoom and sizes the tiles.
        /// </summary>
        private double maxZoom;
        private GeoCoordinateWatcher gpsWatcher;
        /// <summary>
        /// Pairs the on-screen marker element with its map location and bearing. It is also the
        /// lock object that guards those values between UpdateLocationMarker and
        /// ApplyPreviewTransforms.
        /// </summary>
        private LocatedShape locationMarker;
        private bool offmap = false;
        /// <summary>
        /// True when the locked marker's preview-transformed position lies inside the viewport.
        /// Read when a gesture starts, to decide whether to show the preview window.
        /// </summary>
        private bool cursorInFilledViewport = false;
        /// <summary>
        /// Makes UserControl_Loaded ignore the first Loaded event.
        /// </summary>
        private bool firstLoad = true;
        /// <summary>
        /// The last fix with a known location, taken from the watcher or restored from saved state;
        /// null until then.
        /// </summary>
        private GeoCoordinate latestKnownPosition = null;
        /// <summary>
        /// Full image pixels per pixel of the preview window.
        /// </summary>
        private double previewWindowScale;
        /// <summary>
        /// UpdateTiles holds this for a whole tile pass. StopLoadingTiles takes it only to wait for
        /// a running pass to end.
        /// </summary>
        private object loadingTilesLock = new object();
        /// <summary>
        /// Checked between tile loads so that a running pass can be cut short.
        /// </summary>
        private bool stopTileLoader;

        /// <summary>
        /// Set true on the viewport's MouseEnter and false on MouseLeave. While true, GPS moves and
        /// LoadImage do not start tile passes.
        /// </summary>
        private bool mouseDown = false;

        /// <summary>
        /// UpdateTiles loads tiles only when deep zoom is enabled and not paused; otherwise it
        /// clears them.
        /// </summary>
        private bool _enableDeepZoom;
        private bool _deepZoomPaused;

        /// <summary>
        /// Creates the marker collapsed and adds it to the viewport. Track lines are later inserted
        /// just before it in the child list.
        /// </summary>
        public ImageViewer()
        {
            InitializeComponent();

            // Add LocationMarker
            locationMarker = new LocatedShape()
            {
                Element = new LocationMarker()
                {
                    // Initialise as not visible as GPS is Unknown first
                    Visibility = Visibility.Collapsed,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left
                }
            };
            viewport.Children.Add(locationMarker.Element);
            // The transforms do not exist yet at this point, so this call returns at once. The
            // marker is positioned later, once PrepareTransforms has run.
            PlaceLocationMarker();
        }

        public GeoCoordinateWatcher GpsWatcher
        {
            get { return gpsWatcher; }
            set
            {
                // Each assignment attaches gpsWatcher_PositionChanged to the given watcher, so its
                // position updates drive the marker from then on.
                gpsWatcher = value;
                gpsWatcher.PositionChanged += gpsWatcher_PositionChanged;
            }
        }
        /// <summary>
        /// Moves the marker for each fix. In a locked mode it also starts a tile pass when the
        /// marker moved more than 5 map units or the course turned by more than 5 degrees.
        /// </summary>
        public void gpsWatcher_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            if (App.Scaler == null || !App.Scaler.IsScaled)
                return; // Ignore updates until scaling is resolved 

  
            var position = e.Position.Location;

            // Both old values are read before UpdateLocationMarker overwrites the marker's
            // location and latestKnownPosition.
            var oldPosition = locationMarker.MapLocation;
            var oldHeading = latestKnownPosition != null ? latestKnownPosition.Course : 0.0;

            UpdateLocationMarker(position);

            if (mapMode.IsLocked()
                && !mouseDown)  // if we're dragging to centre the map offscreen, tile update is halted and this triggers erroneously
            {
                // Movement is compared in map coordinates. Old (100,100) and new (103,108) differ
                // by 8 on Y, so the tiles reload and the heading check below is skipped.
                if (Math.Abs(oldPosition.X - locationMarker.MapLocation.X) > 5 || Math.Abs(oldPosition.Y - locationMarker.MapLocation.Y) > 5)
                {
                    // Tile passes run on a new thread because UpdateTiles blocks on
                    // loadingTilesLock and sends its UI work through Dispatcher.Invoke.
                    new Thread(() =>
                    {
                        UpdateTiles();
                    }).Start();
                    return;
                }

                // The difference is cut down in steps of 180 until it is no more than 180, and a
                // change above 5 degrees then reloads the tiles for the new rotation.
                // Before the first known fix both courses are the assumed 0, so nothing reloads.
                var headingDifference = Math.Abs(oldHeading - (latestKnownPosition != null ? latestKnownPosition.Course : 0.0));
                while (headingDifference > 180)
                {
                    headingDifference -= 180;
                }

                if (headingDifference > 5)
                {
                    new Thread(() =>
                    {
                        UpdateTiles();
                    }).Start();
                } 

            }
        }

        /// <summary>
        /// Applies one fix: shows or activates the marker, converts the fix to map coordinates, and
        /// sets the bearing, the view rotation and the accuracy ring size. It then places the
        /// marker and recentres on it if rendering is on.
        /// </summary>
        private void UpdateLocationMarker(GeoCoordinate position)
        {
            // Only a known fix reveals a collapsed marker, and only after App.Scaler reports
            // IsScaled.
            if (position.IsUnknown == false
                && locationMarker.Element.Visibility == Visibility.Collapsed
                && App.Scaler.IsScaled)
            {
                locationMarker.Element.Visibility = Visibility.Visible;
            }
            // An unknown fix marks the marker inactive and keeps the previous map location and
            // latestKnownPosition.
            locationMarker.Element.Active = position.IsUnknown == false;

            if (position.IsUnknown)
            {
                return;
            }

            latestKnownPosition = position;

            float newLatX, newLatY;
            // Converts the fix into the image coordinates that the view transforms act on.
            App.Scaler.GetMapLocation(latestKnownPosition, out newLatX, out newLatY);

            // Locked because ApplyPreviewTransforms reads MapLocation under the same lock.
            lock (locationMarker)
            {
                locationMarker.MapLocation = new Point(newLatX, newLatY);
                // With a NaN course the marker loses its bearing and the view rotation is left
                // unchanged.
                if (Double.IsNaN(latestKnownPosition.Course))
                {
                    locationMarker.Bearing = null;
                }
                else
                {
                    locationMarker.Bearing = latestKnownPosition.Course;

                    if (mapMode.IsDynamicOrientation())
                    {
                        // Heading-up: both the course and the scaler's rotation are subtracted. A
                        // course of 90 with a scaler rotation of pi/6 (30 degrees) gives -120.
                        this.RotationDegrees = -latestKnownPosition.Course - ((App.Scaler.RotationRadians * 180) / Math.PI);
                    }
                    else if (mapMode.IsNorthOrientation())
                    {
                        this.RotationDegrees = -((App.Scaler.RotationRadians * 180) / Math.PI);
                    }
                    else
                    {
                        this.RotationDegrees = 0;
                    }
                }

                var scale = 1.0;
                // The ring size is the accuracy in metres times the scaler's scale; 25 m at a
                // scale of 0.5 gives 12.5.
                App.Scaler.GetScale(out scale);
                locationMarker.Element.AccuracyPixels = latestKnownPosition.HorizontalAccuracy * scale;
            }

            // With Render false the marker is not repositioned here and the view is not recentred
            // on it.
            if (Render)
            {
                PlaceLocationMarker();
                if (mapMode.IsLocked())
                {
                    this.CentreOn(locationMarker.MapLocation);
                }   
            }
        }

        /// <summary>
        /// Setting the mode applies its rotation, recentres on the marker (locked) or on the
        /// current view centre, places the marker and starts a tile pass. With Render false only
        /// the value is stored.
        /// </summary>
        public MapMode MapMode
        {
            get { return mapMode; }
            private set
            {
                // Captured before the assignment, so a heading-up mode without a usable course
                // keeps its current rotation when it was already heading-up.
                var orientationWasDynamic = mapMode.IsDynamicOrientation();

                mapMode = value;

                if (!Render)
                {
                    return;
                }

                if (mapMode.IsMapOrientation())
                {
                    // Map orientation
                    this.RotationDegrees = 0;
                }
                else if (mapMode.IsDynamicOrientation())
                {
                    // Heading orientation
                    if (latestKnownPosition != null && !double.IsNaN(latestKnownPosition.Course))
                    {
                        this.RotationDegrees = -latestKnownPosition.Course - ((App.Scaler.RotationRadians * 180) / Math.PI);
                    }
                    else if (!orientationWasDynamic)
                    {
                        // Entering heading-up without a course resets the rotation to 0; staying
                        // in heading-up keeps the current angle.
                        this.RotationDegrees = 0;
                    }
                }
                else
                {
                    // North orientation
                    this.RotationDegrees = -((App.Scaler.RotationRadians * 180) / Math.PI);   
                }

                if (mapMode.IsLocked())
                {
                    CentreOn(locationMarker.MapLocation);
                }
                else
                {
                    CentreOn(GetViewportCentre());
                }
                PlaceLocationMarker();

                // Rotation and recentring change which tiles are on screen, so every applied mode
                // change is followed by a tile pass.
                new Thread(() =>
                    {
                        UpdateTiles();
                    }).Start();
            }
        }

        /// <summary>
        /// When the scaler reports north orientation, a request for map orientation becomes north
        /// orientation and the other flags are kept. For example, MapOrientation|Locked becomes
        /// NorthOrientation|Locked.
        /// </summary>
        public void SetMapMode(MapMode newMode)
        {
            if (App.Scaler != null && App.Scaler.IsScaled && newMode.IsMapOrientation() && App.Scaler.IsNorthOriented)
            {
                newMode = (newMode & ~MapMode.MapOrientation) | MapMode.NorthOrientation;
            }
            this.MapMode = newMode;
        }

        /// <summary>
        /// Null flips the current lock; true or false sets it.
        /// </summary>
        public void ToggleLock(bool? newValue=null)
        {
            var lockOn = false;

            if (newValue.HasValue)
            {
                lockOn = newValue.Value;
            }
            else
            {
                lockOn = !mapMode.IsLocked();
            }

            if (lockOn)
            {
                MapMode = mapMode | MapMode.Locked;
            }
            else if (mapMode.IsDynamicOrientation())
            {
                // Unlocking from heading-up also leaves heading-up. The mode falls back to north
                // or map orientation with no other flags.
                if (App.Scaler.IsNorthOriented)
                {
                    MapMode = MapMode.NorthOrientation;
                }
                else
                {
                    MapMode = MapMode.MapOrientation;
                }
            }
            else
            {
                MapMode = mapMode & ~MapMode.Locked;
            }
        }

        /// <summary>
        /// Cycles the orientations: map, then north, then heading-up (locked), then back. When the
        /// scaler reports north orientation, map goes straight to heading-up and heading-up returns
        /// to north.
        /// </summary>
        public void ToggleOrientation()
        {
            if (mapMode.IsMapOrientation())
            {
                if (!App.Scaler.IsNorthOriented)
                {
                    MapMode = (mapMode & ~MapMode.MapOrientation) | MapMode.NorthOrientation;
                }
                else
                {
                    MapMode = (mapMode & ~MapMode.MapOrientation) | MapMode.DynamicOrientation | MapMode.Locked;
                }
            }
            else if (mapMode.IsNorthOrientation())
            {
                // Heading-up is always entered together with the lock, and any other flags are
                // dropped.
                MapMode = MapMode.Locked | MapMode.DynamicOrientation;
            }
            else
            {
                if (App.Scaler.IsNorthOriented)
                {
                    MapMode = (mapMode & ~MapMode.DynamicOrientation) | MapMode.NorthOrientation;
                }
                else
                {
                    MapMode = (mapMode & ~MapMode.DynamicOrientation) | MapMode.MapOrientation;
                }
            }
        }

        /// <summary>
        /// Positions the marker element on screen from its map location through the committed
        /// transforms, adding a rotation when a bearing is known.
        /// </summary>
        public void PlaceLocationMarker()
        {
            // Returns before PrepareTransforms has run, as happens at construction.
            if (imageTransforms == null || locationMarker == null)
            {
                return;
            }

            var mapLocation = locationMarker.MapLocation;
            var element = locationMarker.Element;
            // Maps the image-space location through imageTransforms' children into viewport
            // coordinates.
            var locationMarkerPosition = imageTransforms.TransformUsingChildren(mapLocation);

            if (element is LocationMarker)
            {
                ((LocationMarker)element).ShowHeading = locationMarker.Bearing.HasValue;
            }

            var rotateAndTranslate = new TransformGroup();
            // The bearing, the view rotation and the scaler rotation add up: a bearing of 45, a
            // view angle of -120 and a scaler rotation of 30 degrees give an element angle of -45.
            if (locationMarker.Bearing.HasValue
                && imageRotate != null)
            {
                var rotation = (App.Scaler.RotationRadians * 180) / Math.PI;
                var orientation = new RotateTransform()
                {
                    Angle = locationMarker.Bearing.Value + imageRotate.Angle + rotation
                };

                // The rotation comes before the translation, so the element turns about its own
                // origin and is then moved to the marker's position.
                rotateAndTranslate.Children.Add(orientation);
            }

            var position = new TranslateTransform()
            {
                X = locationMarkerPosition.X,
                Y = locationMarkerPosition.Y
            };
            rotateAndTranslate.Children.Add(position);

            element.RenderTransform = rotateAndTranslate;
        }

        /// <summary>
        /// Sizes the viewport to the control and clips rendering to the control's bounds, reusing
        /// the existing clip geometry when there is one.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            viewport.Height = ActualHeight;
            viewport.Width = ActualWidth;

            if (Clip is RectangleGeometry)
            {
                var oldRect = Clip as RectangleGeometry;
                oldRect.Rect = new Rect()
                                   {
                                       Width = ActualWidth,
                                       Height = ActualHeight
                                   };
            }
            else
            {
                Clip = new RectangleGeometry()
                           {
                               Rect = new Rect()
                               {
                                   Width = ActualWidth,
                                   Height = ActualHeight
                               }
                           };
            }
        }

        /// <summary>
        /// Builds the committed and preview groups from fresh identity transforms, so any earlier
        /// pan, zoom and rotation is dropped. Needs App.Image to be set.
        /// </summary>
        private void PrepareTransforms()
        {
            if (App.Image == null)
            {
                return;
            }

            // The preview window is sized first, from the image's aspect ratio.
            PreparePreviewWindow();

            imageTransforms = new System.Windows.Media.TransformGroup();
            imageTranslate = new System.Windows.Media.TranslateTransform();
            imageScale = new System.Windows.Media.ScaleTransform();
            imageRotate = new System.Windows.Media.RotateTransform();

            // The child order defines the mapping: rotate, then scale, then translate. CentreOn
            // gives rotate and scale the same centre.
            imageTransforms.Children.Add(imageRotate);
            imageTransforms.Children.Add(imageScale);
            imageTransforms.Children.Add(imageTranslate);

            // The preview group mirrors the committed group, so ApplyPreviewTransforms can copy it
            // child by child.
            imageTransformsPreview = new System.Windows.Media.TransformGroup();
            imageTranslatePreview = new System.Windows.Media.TranslateTransform();
            imageRotatePreview = new System.Windows.Media.RotateTransform();
            imageScalePreview = new System.Windows.Media.ScaleTransform();

            imageTransformsPreview.Children.Add(imageRotatePreview);
            imageTransformsPreview.Children.Add(imageScalePreview);
            imageTransformsPreview.Children.Add(imageTranslatePreview);

            // Only imageContainer takes the group here. Track-log paths take the same instance in
            // CreateTracklogPath, so both move together.
            imageContainer.RenderTransform = imageTransforms;

            this.PlaceLocationMarker();
        }

        /// <summary>
        /// Sizes the preview window and its viewport rectangle. A border 100 high over a 2000x1000
        /// image becomes 200 wide with previewWindowScale 10, and a 480x800 viewport becomes a
        /// 48x80 rectangle.
        /// </summary>
        private void PreparePreviewWindow()
        {
            if (App.Image == null)
            {
                return;
            }

            rectanglePreviewBorder.Width = rectanglePreviewBorder.Height * App.Image.PixelWidth / App.Image.PixelHeight;
            previewWindowScale = App.Image.PixelHeight / rectanglePreviewBorder.Height;

            rectanglePreviewBorder.Background = new ImageBrush()
            {
                ImageSource = App.Image,
                Stretch = Stretch.Fill
            };

            rectanglePreviewViewport.Width = viewport.ActualWidth / previewWindowScale;
            rectanglePreviewViewport.Height = viewport.ActualHeight / previewWindowScale;
            rectanglePreviewViewport.RenderTransformOrigin = new Point(0.0, 0.0);
        }

        /// <summary>
        /// Sets the preview translation that moves the given image point to the viewport's middle.
        /// Rotate and scale are centred on that point, so they leave it in place. A centre of
        /// (500,300) in a 480x800 viewport gives a translation of (-260,100).
        /// </summary>
        private void RegenerateTranslatePreview(System.Windows.Point centre)
        {
            var newX = viewport.ActualWidth / 2 - centre.X;
            var newY = viewport.ActualHeight / 2 - centre.Y;

            imageTranslatePreview.X = newX;
            imageTranslatePreview.Y = newY;
        }

        /// <summary>
        /// The image-space point currently shown at the viewport's middle.
        /// </summary>
        private System.Windows.Point GetViewportCentre()
        {
            return GetViewportCentre(imageTransforms);
        }

        private System.Windows.Point GetViewportCentre(TransformGroup transforms)
        {
            // Before the transforms exist, the origin is returned.
            if (transforms == null)
            {
                return new Point();
            }

            var viewportCentre = transforms.InverseTransformUsingChildren(
                new System.Windows.Point(viewport.ActualWidth / 2d,
                                    viewport.ActualHeight / 2d));

            return viewportCentre;
        }

        /// <summary>
        /// Reads the committed angle, or 0 before the transforms exist.
        /// </summary>
        public double RotationDegrees
        {
            get
            {
                if (this.imageRotate == null)
                {
                    return 0.0d;
                }
                return this.imageRotate.Angle; 
            }
            set
            {
                // Setting the same angle does nothing, so repeated GPS updates with an unchanged
                // course raise no Rotated event.
                if (this.imageRotate == null || value == this.imageRotate.Angle)
                {
                    return;
                }

                // The preview starts from the committed state. The pivot is moved first, so the
                // rotation turns about the marker when locked and about the current view centre
                // otherwise.
                this.ResetPreviews();
                if (mapMode.IsLocked())
                {
                    this.CentreOn(locationMarker.MapLocation, false);
                }
                else
                {
                    this.CentreOn(GetViewportCentre(), false);
                }
                this.imageRotatePreview.Angle = value;

                this.ApplyPreviewTransforms();

                // Carries the preview angle, which ApplyPreviewTransforms has just copied into the
                // committed rotation.
                if (this.Rotated != null)
                {
                    this.Rotated(this, new RotatedEventArgs(this.imageRotatePreview.Angle));
                }
            }
        }

        /// <summary>
        /// Copies each committed transform into its preview twin, so an edit starts from what is on
        /// screen.
        /// </summary>
        private void ResetPreviews()
        {
            imageTranslatePreview.Copy(imageTranslate);
            imageScalePreview.Copy(imageScale);
            imageRotatePreview.Copy(imageRotate);
        }

        /// <summary>
        /// Handles one gesture step: a drag pans and a pinch zooms. The preview transforms are
        /// edited and then committed by ApplyPreviewTransforms.
        /// </summary>
        private void viewport_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            this.ResetPreviews();

            var isTranslationPresent = e.DeltaManipulation.Translation.X != 0
                                      || e.DeltaManipulation.Translation.Y != 0;
            // Scale is only considered in a delta with no translation. On each axis, a scale of 1,
            // or of 0 or less, counts as no scale.
            var isScalePresent = !isTranslationPresent
                                      && ((e.DeltaManipulation.Scale.X > 0
                                      && e.DeltaManipulation.Scale.X != 1.0)
                                      || (e.DeltaManipulation.Scale.Y > 0
                                      && e.DeltaManipulation.Scale.Y != 1.0));

            if (isTranslationPresent)
            {
                // Panning is ignored while locked to a known position, so the view stays on the
                // marker.
                if (!mapMode.IsLocked() || latestKnownPosition == null)
                {
                    imageTranslatePreview.X = imageTranslate.X + e.DeltaManipulation.Translation.X;
                    imageTranslatePreview.Y = imageTranslate.Y + e.DeltaManipulation.Translation.Y;
                }
            }
            if (isScalePresent)
            {
                // Picks the axis that changed: X=1 and Y=1.1 give 1.1. If both changed, the larger
                // absolute value wins.
                var mainScale = e.DeltaManipulation.Scale.X == 1.0
                                    ? e.DeltaManipulation.Scale.Y
                                    : e.DeltaManipulation.Scale.Y == 1.0
                                          ? e.DeltaManipulation.Scale.X
                                          : Math.Max(Math.Abs(e.DeltaManipulation.Scale.X), Math.Abs(e.DeltaManipulation.Scale.Y));
                // With maxZoom 4 the limit is 8. A committed scale of 7.5 pinched by 1.1 would
                // reach 8.25, so the whole delta is skipped, including ApplyPreviewTransforms.
                if (mainScale > 1 && (mainScale * imageScale.ScaleX) > 2 * maxZoom)
                {
                    return; // Preferably don't pinch zoom in more than 2 x 
                }

                // Zoom pivots on the marker when locked to a known fix, and otherwise on the
                // current view centre.
                if (this.mapMode.IsLocked() && latestKnownPosition != null)
                {
                    this.CentreOn(locationMarker.MapLocation, false);
                }
                else
                {
                    this.CentreOn(GetViewportCentre(), false);
                }
                
                // Multiplies onto the committed scale copied in by ResetPreviews, so each delta is
                // relative to what is on screen.
                imageScalePreview.ScaleX *= mainScale;
                imageScalePreview.ScaleY *= mainScale;
            }

            this.ApplyPreviewTransforms();
        }

        /// <summary>
        /// Constrains the preview and commits it. In map and north modes it keeps the image
        /// covering the viewport with a 1-pixel border, and when locked it keeps the marker in
        /// view; in heading-up it enforces a minimum zoom. It then copies the preview into the live
        /// transforms and updates the preview window, the track widths, the marker and any
        /// listeners.
        /// </summary>
        private void ApplyPreviewTransforms()
        {
            // Does nothing until the transforms exist and layout has given both the image and the
            // viewport a width.
            if (imageTransforms == null
                || imageContainer.ActualWidth == 0
                || viewport.ActualWidth == 0)
            {
                return;
            }

            // Kept so the locked branch can undo the zoom forced by edge containment.
            var scaleBeforeEdgeContainment = imageScalePreview.ScaleX;

            // Distances are measured with the rotation removed, so left, right, top and bottom run
            // along the image's own axes.
            var edgeDistances = this.GetEdgeDistances(imageTransformsPreview);
            const int border = 1;
            
            var isContained = edgeDistances.IsContained(border);

            // Heading-up skips containment; only the minimum zoom further down applies to it.
            if (!isContained && !mapMode.IsDynamicOrientation())
            {
                // If the image is narrower or shorter than the viewport's extent plus the border,
                // it is scaled up. A viewport width of 480 against an image width of 400 gives
                // max(482/400, ...), which is 1.205 or more.
                if (((edgeDistances.imageWidth - 2 * border) < edgeDistances.viewportWidth) 
                    || ((edgeDistances.imageHeight - 2 * border) < edgeDistances.viewportHeight))
                {
                    // Try to fit the image to the maximum dimension of the viewport 
                    var minScaleToFillViewport = Math.Max(
                        (edgeDistances.viewportWidth + 2 * border) / edgeDistances.imageWidth,
                        (edgeDistances.viewportHeight + 2 * border) / edgeDistances.imageHeight);

                    imageScalePreview.ScaleX *= minScaleToFillViewport; // Need a min scale
                    imageScalePreview.ScaleY *= minScaleToFillViewport;
                    // After rescaling, the pivot is reapplied to refresh the translation, and the
                    // distances are measured again.
                    this.CentreOn(new Point(imageRotatePreview.CenterX, imageRotatePreview.CenterY), false);
                    edgeDistances = this.GetEdgeDistances(imageTransformsPreview);
                }

                // A negative distance means the viewport runs past that image edge. Left = -20
                // gives xDelta -21, which moves the image 21 pixels left and leaves a 1-pixel
                // border. Left is checked before right, and top before bottom.
                double xDelta = 0, yDelta = 0;
                if (edgeDistances.left < border)
                {
                    xDelta = edgeDistances.left - border;
                }
                else if (edgeDistances.right < border)
                {
                    xDelta = -edgeDistances.right + border;
                }
                if (edgeDistances.top < border)
                {
                    yDelta = edgeDistances.top - border;
                }
                else if (edgeDistances.bottom < border)
                {
                    yDelta = -edgeDistances.bottom + border;
                }

                // The deltas run along the image's axes, so they are rotated by the preview angle
                // back into viewport axes before they are added to the translation.
                var rotation = new RotateTransform()
                {
                    Angle = imageRotatePreview.Angle
                };

                var deltaVector = rotation.Transform(new Point(xDelta, yDelta));
                imageTranslatePreview.X += deltaVector.X;
                imageTranslatePreview.Y += deltaVector.Y;
            }

            // Uses the same lock as UpdateLocationMarker, so MapLocation cannot change during
            // these calculations.
            lock (locationMarker)
            {
                if (this.mapMode.IsLocked() && latestKnownPosition != null)
                {
                    var viewportRectangle = new Rect(0, 0, viewport.ActualWidth, viewport.ActualHeight);
                    var imageRectInViewportCoordinates = new Rect(0, 0, imageContainer.ActualWidth, imageContainer.ActualHeight);
                    // offmap records whether the marker lies outside the image's own bounds,
                    // tested in image coordinates.
                    offmap = !imageRectInViewportCoordinates.Contains(locationMarker.MapLocation);

                    // The marker's position on screen under the preview transforms.
                    var cursorInPreviewCoordinates = imageTransformsPreview.TransformUsingChildren(locationMarker.MapLocation);
                    cursorInFilledViewport = viewportRectangle.Contains(cursorInPreviewCoordinates);

                    // Heading-up always keeps the marker at the centre.
                    if (this.mapMode.IsDynamicOrientation())
                    {
                        this.CentreOn(locationMarker.MapLocation, false);
                    }
                    else if (!cursorInFilledViewport)
                    {
                        // The marker is off screen in a non-heading mode. The scale from before
                        // containment is restored, the view is centred on the marker, and the
                        // scale is then clamped between the minimum and maximum computed below.
                        imageScalePreview.ScaleX = scaleBeforeEdgeContainment;
                        imageScalePreview.ScaleY = scaleBeforeEdgeContainment;

                        // Centre cursor on background image while maintaining scale & rotation
                        this.CentreOn(locationMarker.MapLocation, false);

                        // currentPoint is the image centre on screen. pC is the viewport's middle,
                        // and pT is the image point under it, which is the marker after centring.
                        var currentCentre = new Point(imageContainer.ActualWidth / 2,
                                                      imageContainer.ActualHeight / 2);
                        var currentPoint = imageTransformsPreview.TransformUsingChildren(currentCentre);

                        var pC = new Point(viewport.Width / 2, viewport.Height / 2);
                        var pT = imageTransformsPreview.InverseTransformUsingChildren(pC);

                        // The screen bounding box of the transformed image. xMax and yMax are the
                        // larger horizontal and vertical reach from the viewport's middle to its
                        // sides.
                        var imageRect = new Rect(0, 0, imageContainer.ActualWidth, imageContainer.ActualHeight);
                        var newImageRect = imageTransformsPreview.TransformBoundsUsingChildren(imageRect);

                        var xMax = Math.Max(Math.Abs(pC.X - newImageRect.Left), Math.Abs(pC.X - newImageRect.Right));
                        var yMax = Math.Max(Math.Abs(pC.Y - newImageRect.Top), Math.Abs(pC.Y - newImageRect.Bottom));

                        var xD = Math.Abs(pC.X - currentPoint.X);
                        var yD = Math.Abs(pC.Y - currentPoint.Y);

                        // The gradient of the screen line from the viewport's middle to the image
                        // centre. maxC is the distance from the viewport's middle to the viewport
                        // edge along that gradient.
                        var gC = yD / xD;
                        var maxC = GetDistanceFromCentreToEdge(viewportRectangle, gC);

                        // The same direction expressed in the unrotated image frame, and the
                        // distance from the image centre to the image edge along it.
                        var gT = this.RotateGradient(gC, imageRotatePreview);
                        var maxT = GetDistanceFromCentreToEdge(imageRect, gT);

                        // The distance, in image pixels, between the marker and the image centre.
                        var distanceT = Math.Sqrt(Math.Pow(pT.X - currentCentre.X, 2) + Math.Pow(pT.Y - currentCentre.Y, 2));

                        // Half of maxT is taken off. The scale at which this remaining distance
                        // equals maxC on screen is the maximum zoom.
                        var distanceMax = distanceT - maxT / 2;

                        // With maxC 400 and distanceMax 200, the maximum zoom is 2.
                        var maxZoomAtMapCursor = maxC / distanceMax;

                        // Floored at 0.01, so a negative distanceMax cannot give a negative scale.
                        maxZoomAtMapCursor = Math.Max(maxZoomAtMapCursor, 0.01);

                        var currentScale = imageScalePreview.ScaleX;
                        // xMax / currentScale is the unscaled reach. Dividing half the viewport by
                        // it gives the scale at which that reach just meets the viewport edge; the
                        // smaller of the two axes is used.
                        var minZoomAtMapCursor = Math.Min(pC.X / (xMax / currentScale), pC.Y / (yMax / currentScale));

                        // Min scale is a play off from adjusting zoom if off screen
                        // and not adjusting zoom if offscreen
                        if (imageScalePreview.ScaleX > maxZoomAtMapCursor)
                        {
                            imageScalePreview.ScaleX = maxZoomAtMapCursor;
                            imageScalePreview.ScaleY = maxZoomAtMapCursor;
                        }
                        else if (imageScalePreview.ScaleX < minZoomAtMapCursor)
                        {
                            imageScalePreview.ScaleX = minZoomAtMapCursor;
                            imageScalePreview.ScaleY = minZoomAtMapCursor;
                        }
                    }
                }
                // In heading-up, the image's shorter side is scaled to at least the viewport's
                // longer side. A 480x800 viewport over a 2000x1500 image needs 800/1500 = 0.533.
                if (this.mapMode.IsDynamicOrientation())
                {
                    var minScaleToContain = Math.Max(viewport.Width, viewport.Height)
                        / Math.Min(imageContainer.ActualHeight, imageContainer.ActualWidth);

                    if (imageScalePreview.ScaleX < minScaleToContain)
                    {
                        imageScalePreview.ScaleX = minScaleToContain;
                        imageScalePreview.ScaleY = minScaleToContain;
                    }
                }
            }

            // Compared before the copy, so the zoom-driven updates run only when the scale
            // actually moved.
            var zoomChanged = imageScale.ScaleX != imageScalePreview.ScaleX;

            // Commit: the preview values become the transforms that imageContainer and the track
            // paths render with.
            imageTranslate.Copy(imageTranslatePreview);
            imageRotate.Copy(imageRotatePreview);
            imageScale.Copy(imageScalePreview);

            // The preview window's rectangle shows the viewport's footprint, using the inverse of
            // imageTransforms after DownScale(previewWindowScale).
            rectanglePreviewViewport.RenderTransform
                = (Transform)imageTransforms.DownScale(previewWindowScale).Inverse;

            // The stroke thickness equals the zoom, so once the inverse transform divides by it,
            // the outline keeps the same width.
            this.rectanglePreviewViewport.StrokeThickness = this.imageScale.ScaleX;

            if (zoomChanged)
            {
                this.UpdateTrackLogThickness();
            }

            if (locationMarker != null && locationMarker.Element != null)
            {
                // The marker element is given the zoom on every commit.
                locationMarker.Element.ScaleFactor = this.imageScale.ScaleX;
            }

            // Placed again on every commit, because its screen position depends on all three
            // transforms.
            this.PlaceLocationMarker();

            if (zoomChanged && this.ZoomLevelChanged != null)
            {
                this.ZoomLevelChanged(this, new ZoomLevelChangedEventArgs(this.imageScale.ScaleX));
            }
        }

        /// <summary>
        /// Keeps track-log lines the same on-screen width at any zoom by dividing their widths by
        /// the scale. At scale 2 each stroke is half as thick in map units. Paths are taken in
        /// pairs, in child order.
        /// </summary>
        private void UpdateTrackLogThickness()
        {
            var paths = this.viewport.Children
                .Where(x => x is Path)
                .Select(x => x as Path)
                .ToArray();

            for (int i = 0; i < paths.Length; i += 2)
            {
                // AddTrackLogEntry inserts each pair so that the white path comes before the green
                // one. So paths[i] is the white path and gets the wider width, and paths[i + 1] is
                // the green one.
                var pencil = paths[i];
                var background = paths[i + 1];

                pencil.StrokeThickness = (Constants.PathWidth + 2 * Constants.PathStrokeWidth) / this.imageScale.ScaleX;
                background.StrokeThickness = Constants.PathWidth / this.imageScale.ScaleX;
            }
        }

        /// <summary>
        /// Re-expresses a screen gradient in the unrotated frame. It builds the point (10,
        /// 10*gradient), applies the inverse rotation and returns the new slope. At 0 degrees it
        /// returns its input; at 90 degrees a gradient of 2 becomes -0.5.
        /// </summary>
        private double RotateGradient(double gradient, RotateTransform transform)
        {
            var imageWidth = 10;
            var imageHeight = imageWidth * gradient;

            var bottomRightPoint = transform.Inverse.Transform(new Point(imageWidth, imageHeight));
            return bottomRightPoint.Y / bottomRightPoint.X;
        }

        /// <summary>
        /// Finds the distance from a rectangle's centre to its edge along a line of the given
        /// slope, using the right or bottom edge, whichever the line meets first. The slope's sign
        /// is dropped, so the rectangle's symmetry covers all four directions.
        /// </summary>
        private double GetDistanceFromCentreToEdge(Rect containingRectangle, double gradient)
        {
            var centre = new Point(containingRectangle.X + containingRectangle.Width / 2,
                                    containingRectangle.Y + containingRectangle.Height / 2);
            gradient = Math.Abs(gradient);

            // For a 480x800 rectangle and gradient 1, the line meets the right edge at (480,640),
            // 339.4 away. For gradient 3 it would reach y=1120 at the right edge, past the bottom,
            // so it meets the bottom at (373.3,800), 421.6 away.
            var c = centre.Y - gradient * centre.X;
            var y = gradient * containingRectangle.Right + c;

            Point edgePoint;
            if (y <= containingRectangle.Bottom)
            {
                edgePoint = new Point(containingRectangle.Right, y);
            }
            else
            {
                var x = (containingRectangle.Bottom - c) / gradient;
                edgePoint = new Point(x, containingRectangle.Bottom);
            }

            return Math.Sqrt(Math.Pow(edgePoint.X - centre.X, 2) + Math.Pow(edgePoint.Y - centre.Y, 2));
        }

        /// <summary>
        /// Per-side clearances from the viewport corners to the image edges in the unrotated frame,
        /// positive when a corner is inside. The viewport and image sizes run along the same axes.
        /// </summary>
        private struct EdgeDistances
        {
            public double left;
            public double right;
            public double top;
            public double bottom;
            public double viewportWidth;
            public double viewportHeight;
            public double imageHeight;
            public double imageWidth;

            public bool IsContained(int border)
            {
                // Contained only if every viewport corner is at least border pixels inside every
                // image edge.
                return this.left >= border && this.right >= border && this.top >= border && this.bottom >= border;
            }
        }
        /// <summary>
        /// Measures how the viewport sits inside the transformed image. Both corner sets go into
        /// viewport coordinates and are rotated back by ReverseRotation, so the image becomes an
        /// axis-aligned rectangle. For each side, the smallest clearance over the four viewport
        /// corners is kept.
        /// </summary>
        private EdgeDistances GetEdgeDistances(TransformGroup transform)
        {
            var viewportRect = new Rect(0, 0, viewport.Width, viewport.Height);
            var imageRect = new Rect(0, 0, imageContainer.ActualWidth, imageContainer.ActualHeight);

            var imageCorners = GetCorners(imageRect);
            var viewportCorners = GetCorners(viewportRect);

            imageCorners = imageCorners.Select(x => transform.TransformUsingChildren(x));

            var inverseRotate = transform.ReverseRotation();
            imageCorners = imageCorners.Select(x => inverseRotate.Transform(x));
            viewportCorners = viewportCorners.Select(x => inverseRotate.Transform(x));

            // The de-rotated image corners keep GetCorners' order, so the first and the last are
            // opposite corners.
            imageRect = ReconstructRectangle(imageCorners);

            var edgeDistances = new EdgeDistances();
            // The first corner sets every side; later corners can only lower them.
            var firstLoop = true;
            viewportCorners.ToList()
                .ForEach(x =>
                    {
                        var dLeft = x.X - imageRect.X;
                        var dRight = imageRect.Right - x.X;
                        var dTop = x.Y - imageRect.Y;
                        var dBottom = imageRect.Bottom - x.Y;

                        if (firstLoop || edgeDistances.left > dLeft)
                        {
                            edgeDistances.left = dLeft;
                        }
                        if (firstLoop || edgeDistances.right > dRight)
                        {
                            edgeDistances.right = dRight;
                        }
                        if (firstLoop || edgeDistances.top > dTop)
                        {
                            edgeDistances.top = dTop;
                        }
                        if (firstLoop || edgeDistances.bottom > dBottom)
                        {
                            edgeDistances.bottom = dBottom;
                        }

                        firstLoop = false;
                    });

            edgeDistances.imageWidth = imageRect.Width;
            edgeDistances.imageHeight = imageRect.Height;
            // The width and height of the de-rotated viewport's bounding box: the image extent
            // minus both clearances, for example 1000 - 50 - 470 = 480.
            edgeDistances.viewportHeight = imageRect.Height - edgeDistances.top - edgeDistances.bottom;
            edgeDistances.viewportWidth = imageRect.Width - edgeDistances.left - edgeDistances.right;

            return edgeDistances;
        }

        /// <summary>
        /// Takes corners 0 and 3, the top-left and bottom-right in GetCorners' order. A Rect built
        /// from two points uses their minimum and maximum, so opposite corners in either order give
        /// the same box.
        /// </summary>
        private Rect ReconstructRectangle(IEnumerable<Point> corners)
        {
            var cornerList = corners.ToList();
            
            var topLeft = cornerList[0];
            var bottomRight = cornerList[3];

            var rectangle = new Rect(topLeft, bottomRight);

            return rectangle;
        }
        
        /// <summary>
        /// Yields top-left, bottom-left, top-right, then bottom-right; ReconstructRectangle depends
        /// on this order.
        /// </summary>
        private static IEnumerable<Point> GetCorners(Rect rect)
        {
            yield return new Point(rect.X,
                                   rect.Y);
            yield return new Point(rect.X,
                                   rect.Y + rect.Height);
            yield return new Point(rect.X + rect.Width,
                                    rect.Y);
            yield return new Point(rect.X + rect.Width,
                                    rect.Y + rect.Height);
        }

        /// <summary>
        /// Shows the preview window for a gesture, except in heading-up or when locked with the
        /// marker off screen. With no image loaded, the gesture is ended at once.
        /// </summary>
        private void viewport_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            if (App.Image == null)
            {
                e.Complete();
                return;
            }

            if (!mapMode.IsLocked() || cursorInFilledViewport)
            {
                if (!mapMode.IsDynamicOrientation())
                {
                    this.rectanglePreviewBorder.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// The preview window is hidden at the end of every gesture.
        /// </summary>
        private void viewport_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            this.rectanglePreviewBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The viewport's clip and the preview window's viewport rectangle both depend on the
        /// viewport's size, so both are rebuilt here.
        /// </summary>
        private void viewport_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            viewport.Clip = new RectangleGeometry()
            {
                Rect = new Rect()
                {
                    Width = viewport.ActualWidth,
                    Height = viewport.ActualHeight
                }
            };

            PreparePreviewWindow();
        }


        /// <summary>
        /// Sets up the view for App.Image. It sizes the containers to the displayed pixels, builds
        /// tiles when a larger full-size image exists, and builds fresh transforms. Then, on the
        /// dispatcher, it commits them, replays the last fix and starts a tile pass.
        /// </summary>
        public void LoadImage()
        {
            image.Source = App.Image;
            imageContainer.Width = App.Image.PixelWidth;
            imageContainer.Height = App.Image.PixelHeight;
            tileContainer.Width = App.Image.PixelWidth;
            tileContainer.Height = App.Image.PixelHeight;


            // A full-size image 8000 pixels wide, shown at 2000, gives maxZoom 4.
            if (App.ImageFullSize != System.Windows.Size.Empty)
            {
                // Load tiles if not at max resolution
                maxZoom = ((double)App.ImageFullSize.Width)/App.Image.PixelWidth;
                PrepareTiles();
            }
            else
            {
                maxZoom = 1;
            }

            // Replaces any earlier transforms, which resets pan, zoom and rotation.
            PrepareTransforms();

            // Queued on the dispatcher rather than run inline; ApplyPreviewTransforms does nothing
            // while imageContainer or viewport has no ActualWidth yet.
            this.Dispatcher.BeginInvoke(() =>
                {
                    ResetPreviews();
                    ApplyPreviewTransforms();

                    if (this.latestKnownPosition != null)
                    {
                        // Runs the marker update again so the marker, the rotation and the
                        // centring match the new image.
                        this.UpdateLocationMarker(this.latestKnownPosition);
                    }

                    if (!mouseDown)
                    {
                        new Thread(() =>
                        {
                            UpdateTiles();
                        }).Start();
                    }
                    
                });
        }

        /// <summary>
        /// Clears every tile from the view. Stopping the loader waits on loadingTilesLock while a
        /// pass may be inside Dispatcher.Invoke for this UI thread, so the stop runs on its own
        /// thread instead of blocking here.
        /// </summary>
        public void RemoveAllTiles()
        {
            new Thread(() =>
                   {
                       this.StopLoadingTiles();
                   }).Start();

            // Each tile's source is released before the tile images are removed.
            foreach (Image tile in tileContainer.Children)
            {
                tile.Source = null;
            }
            tileContainer.Children.Clear();
        }

        /// <summary>
        /// Lays a grid over the full-size image in steps of Constants.TileWidthPixels. Each tile is
        /// placed at its full-size origin divided by maxZoom and sized to match. With a tile width
        /// of 256 and maxZoom 4, the tile at (512,256) sits at (128,64) and is 64 wide.
        /// </summary>
        private void PrepareTiles()
        {
            int maxWidth = (int)App.ImageFullSize.Width;
            int maxHeight = (int)App.ImageFullSize.Height;

            for (int x = 0; x < maxWidth; x += Constants.TileWidthPixels)
            {
                for (int y = 0; y < maxHeight; y += Constants.TileWidthPixels)
                {
                    var xPos = x / maxZoom;
                    var yPos = y / maxZoom;
                    var size = Constants.TileWidthPixels / maxZoom;

                    // The full-size origin names the tile's stored file. The render rectangle, in
                    // displayed-image coordinates, drives the overlap test.
                    var tile = new Image
                    {
                        Width = size,
                        Height = size,
                        Stretch = Stretch.Fill,
                        IsHitTestVisible = false,
                        Tag = new TileData(
                            new System.Windows.Point(x, y),
                            new Rect(xPos, yPos, size, size))
                    };

                    Canvas.SetLeft(tile, xPos);
                    Canvas.SetTop(tile, yPos);

                    tileContainer.Children.Add(tile);
                }
            }
        }

        /// <summary>
        /// Loads one tile from isolated storage by its full-size origin; a missing file leaves the
        /// tile empty and not loaded. UpdateTiles calls this on the UI thread through
        /// Dispatcher.Invoke.
        /// </summary>
        private void LoadTile(Image tile)
        {
            TileData tileData = tile.Tag as TileData;

            // An origin of (512,256) gives Tile_512_256.
            var fileName = string.Format("Tile_{0}_{1}", tileData.OriginalOrigin.X, tileData.OriginalOrigin.Y);

            using (var file = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!file.FileExists(fileName))
                {
                    return;
                }
                else
                {
                    using (var reader = file.OpenFile(fileName, FileMode.Open, FileAccess.Read))
                    {
                        // The whole file is read into memory and decoded from a MemoryStream.
                        var buffer = new byte[reader.Length];
                        reader.Read(buffer, 0, buffer.Length);

                        var oldImage = new BitmapImage();
                        oldImage.SetSource(new MemoryStream(buffer));
                        tileData.IsLoaded = true;
                        tile.Source = oldImage;
                    }
                }
            }
        }

        /// <summary>
        /// A per-tile record, kept in the Image's Tag.
        /// </summary>
        private class TileData
        {
            public TileData(System.Windows.Point originalOrigin, Rect renderRect)
            {
                this.OriginalOrigin = originalOrigin;
                this.RenderRect = renderRect;
                this.IsLoaded = false;
            }

            public System.Windows.Point OriginalOrigin { get; private set; }
            public Rect RenderRect { get; private set; }
            /// <summary>
            /// Set when a source is assigned and cleared when UpdateTiles removes it, so loaded
            /// tiles are not read again.
            /// </summary>
            public bool IsLoaded { get; set; }
        }

        /// <summary>
        /// Makes the given image point the pivot of zoom and rotation and places it at the
        /// viewport's middle. Pass false to make further edits before committing.
        /// </summary>
        private void CentreOn(System.Windows.Point centre, bool applyTransforms = true)
        {
            // Returns before PrepareTransforms has run.
            if (imageRotatePreview == null)
            {
                return;
            }

            imageScalePreview.CenterX = centre.X;
            imageScalePreview.CenterY = centre.Y;

            imageRotatePreview.CenterX = centre.X;
            imageRotatePreview.CenterY = centre.Y;

            RegenerateTranslatePreview(centre);

            if (applyTransforms)
            {
                ApplyPreviewTransforms();
            }
        }

        /// <summary>
        /// Every Loaded event after the first applies the last known fix again, so the marker and
        /// the lock centring are current.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (firstLoad)
            {
                firstLoad = false;
                return;
            }

            if (this.latestKnownPosition != null)
            {
                UpdateLocationMarker(this.latestKnownPosition);
                PlaceLocationMarker();

                if (mapMode.IsLocked())
                {
                    CentreOn(locationMarker.MapLocation);
                }
            }
        }


        /// <summary>
        /// Gates redraws. While it is false, the MapMode setter stores the mode without applying
        /// it, and UpdateLocationMarker skips placing and recentring.
        /// </summary>
        public bool Render { get; set; }

        /// <summary>
        /// Appends one point to the current track line, creating a pair of lines if none exists.
        /// TrackLogEntry.Empty opens a new pair so that later points start a separate line. Entries
        /// the scaler cannot place are ignored.
        /// </summary>
        internal void AddTrackLogEntry(TrackLogEntry entry)
        {
            float x, y;
            if (App.Scaler.GetMapLocation(entry.Latitude, entry.Longitude, out x, out y))
            {
                // The last two Path children, newest first: the green line, then its white
                // backing.
                var paths = this.viewport.Children.Reverse().Where(z => z is Path).Take(2).Cast<Path>();
                Path pencilPath = null, backgroundPath = null;
                if (paths.Count() == 2)
                {
                    // Allow efficient update of collection
                    pencilPath = paths.ElementAt(0);
                    backgroundPath = paths.ElementAt(1);
                }
                else
                {
                    pencilPath = CreateTracklogPath(Colors.Green, Constants.PathWidth);
                    backgroundPath = CreateTracklogPath(Colors.White, Constants.PathWidth + 2 * Constants.PathStrokeWidth);

                    // Inserted just before the marker so the lines draw under it. Green goes in
                    // first and white at the same index ahead of it, so white renders beneath
                    // green.
                    var offset = this.viewport.Children.IndexOf(locationMarker.Element);   
                    this.viewport.Children.Insert(offset, pencilPath);
                    this.viewport.Children.Insert(offset, backgroundPath);
                }

                var start = new Point(x, y);

                var pencilSegment = ((PathGeometry)pencilPath.Data).Figures[0];
                var backgroundSegment = ((PathGeometry)backgroundPath.Data).Figures[0];
                
                // A fresh figure still has the default (0,0) start point, so the first point only
                // sets the start.
                if (pencilSegment.StartPoint == new Point())
                {
                    pencilSegment.StartPoint = start;
                    backgroundSegment.StartPoint = start;
                    return;
                }

                // A break in the track: a new, empty pair is added after the current one, so the
                // next point starts a separate line.
                if (entry == TrackLogEntry.Empty)
                {
                    var index = this.viewport.Children.IndexOf(locationMarker.Element);
                    this.viewport.Children.Insert(index, this.CreateTracklogPath(Colors.Green, Constants.PathWidth));
                    this.viewport.Children.Insert(index, this.CreateTracklogPath(Colors.White, Constants.PathWidth + 2 * Constants.PathStrokeWidth));
                    return;
                }

                // Every line carries one PolyLineSegment, created in CreateTracklogPath.
                var pencilLine = (PolyLineSegment)pencilSegment.Segments[0];
                var backgroundLine = (PolyLineSegment)backgroundSegment.Segments[0];

                pencilLine.Points.Add(start);
                backgroundLine.Points.Add(start);
             }
        }

        /// <summary>
        /// Builds one open, unfilled line that renders with the shared view transforms. Its stroke
        /// is divided by the current zoom so it starts at the right on-screen width;
        /// UpdateTrackLogThickness keeps it current.
        /// </summary>
        private Path CreateTracklogPath(Color color, double thickness)
        {
            Path path;
            PathGeometry pathGeometry;
            PathFigure pathFigure;
            
            path = new Path()
            {
                Stroke = new SolidColorBrush(color),
                StrokeThickness = thickness / imageScale.ScaleX,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeEndLineCap = PenLineCap.Triangle,
                StrokeStartLineCap = PenLineCap.Square,
                Data = pathGeometry = new PathGeometry
                {
                    Figures = new PathFigureCollection
                    {
                        new PathFigure(){
                            IsFilled = false,
                            IsClosed = false,
                        }
                    }
                }
            };
            pathFigure = pathGeometry.Figures[0];
            pathFigure.Segments.Add(new PolyLineSegment() { Points = new PointCollection() });

            // The same imageTransforms instance as the image, so the line pans, zooms and rotates
            // with it.
            path.RenderTransform = imageTransforms;
            
            return path;
        }

        /// <summary>
        /// Rebuilds the whole track: every Path in the viewport is removed, then the entries are
        /// replayed in order. Null leaves no track.
        /// </summary>
        internal void SetTrackLogEntries(IEnumerable<TrackLogEntry> entries)
        {
            var elementsToRemove = this.viewport.Children.Where(x => x is Path).ToList();
            elementsToRemove.ForEach(x =>
                {
                    this.viewport.Children.Remove(x);
                });
            if (entries != null) entries.ToList().ForEach(x => this.AddTrackLogEntry(x));
        }

        internal void HideCursor()
        {
            this.locationMarker.Element.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Writes the committed view, the mode and the last fix into the phone's transient state
        /// dictionary. Nothing is saved when no image is loaded.
        /// </summary>
        internal void SaveState()
        {
            if (App.Image == null)
            {
                return;
            }

            PhoneApplicationService.Current.State["ImageViewer_RotationAngle"] = this.imageRotate.Angle;
            PhoneApplicationService.Current.State["ImageViewer_RotationCentreX"] = this.imageRotate.CenterX;
            PhoneApplicationService.Current.State["ImageViewer_RotationCentreY"] = this.imageRotate.CenterY;

            PhoneApplicationService.Current.State["ImageViewer_TranslationX"] = this.imageTranslate.X;
            PhoneApplicationService.Current.State["ImageViewer_TranslationY"] = this.imageTranslate.Y;

            PhoneApplicationService.Current.State["ImageViewer_ScaleX"] = this.imageScale.ScaleX;
            PhoneApplicationService.Current.State["ImageViewer_ScaleY"] = this.imageScale.ScaleY;
            PhoneApplicationService.Current.State["ImageViewer_ScaleCentreX"] = this.imageScale.CenterX;
            PhoneApplicationService.Current.State["ImageViewer_ScaleCentreY"] = this.imageScale.CenterY;

            PhoneApplicationService.Current.State["ImageViewer_MapMode"] = this.mapMode;

            // The fix keys are written only when a fix exists, and RestoreState checks for the
            // latitude key.
            if (latestKnownPosition != null)
            {
                PhoneApplicationService.Current.State["ImageViewer_LatestKnownPositionLatitude"] = this.latestKnownPosition.Latitude;
                PhoneApplicationService.Current.State["ImageViewer_LatestKnownPositionLongitude"] = this.latestKnownPosition.Longitude;
                PhoneApplicationService.Current.State["ImageViewer_LatestKnownPositionHorizontalAccuracy"] = this.latestKnownPosition.HorizontalAccuracy;
                PhoneApplicationService.Current.State["ImageViewer_LatestKnownPositionCourse"] = this.latestKnownPosition.Course;
            }
        }

        /// <summary>
        /// Only the rotation key is removed. RestoreState checks that key first, so without it the
        /// view is not restored; the other keys stay.
        /// </summary>
        internal void ClearState()
        {
            if (PhoneApplicationService.Current.State.ContainsKey("ImageViewer_RotationAngle"))
            {
                PhoneApplicationService.Current.State.Remove("ImageViewer_RotationAngle");
            }
        }

        /// <summary>
        /// Restores the committed view directly, then the mode through its setter, which may
        /// recentre and start a tile pass, then the last fix. Without the rotation key, only the
        /// final steps run.
        /// </summary>
        internal void RestoreState()
        {
            if (App.Image == null)
            {
                return;
            }

            if (PhoneApplicationService.Current.State.ContainsKey("ImageViewer_RotationAngle"))
            {
                imageRotate.Angle = (double)PhoneApplicationService.Current.State["ImageViewer_RotationAngle"];
                imageRotate.CenterX = (double)PhoneApplicationService.Current.State["ImageViewer_RotationCentreX"];
                imageRotate.CenterY = (double)PhoneApplicationService.Current.State["ImageViewer_RotationCentreY"];

                imageTranslate.X = (double)PhoneApplicationService.Current.State["ImageViewer_TranslationX"];
                imageTranslate.Y = (double)PhoneApplicationService.Current.State["ImageViewer_TranslationY"];

                imageScale.ScaleX = (double)PhoneApplicationService.Current.State["ImageViewer_ScaleX"];
                imageScale.ScaleY = (double)PhoneApplicationService.Current.State["ImageViewer_ScaleY"];
                imageScale.CenterX = (double)PhoneApplicationService.Current.State["ImageViewer_ScaleCentreX"];
                imageScale.CenterY = (double)PhoneApplicationService.Current.State["ImageViewer_ScaleCentreY"];

                // Set after the transforms, so a setter with Render on recentres from the restored
                // view.
                this.MapMode = (MapMode)PhoneApplicationService.Current.State["ImageViewer_MapMode"];

                if (PhoneApplicationService.Current.State.ContainsKey("ImageViewer_LatestKnownPositionLatitude"))
                {
                    // The GeoCoordinate is rebuilt field by field from the four saved values.
                    this.latestKnownPosition = new GeoCoordinate();

                    this.latestKnownPosition.Latitude = (double)PhoneApplicationService.Current.State["ImageViewer_LatestKnownPositionLatitude"];
                    this.latestKnownPosition.Longitude = (double)PhoneApplicationService.Current.State["ImageViewer_LatestKnownPositionLongitude"];
                    this.latestKnownPosition.HorizontalAccuracy = (double)PhoneApplicationService.Current.State["ImageViewer_LatestKnownPositionHorizontalAccuracy"];
                    this.latestKnownPosition.Course = (double)PhoneApplicationService.Current.State["ImageViewer_LatestKnownPositionCourse"];

                    this.UpdateLocationMarker(this.latestKnownPosition);
                }
                else
                {
                    // Ensure location marker is hidden as we don't know the location
                    this.locationMarker.Element.Visibility = Visibility.Collapsed;
                }
                
            }
            
            // A restored fix is not live, so the marker shows as inactive until the watcher
            // reports.
            this.locationMarker.Element.Active = false;

            // Listeners receive the restored angle and zoom.
            this.Rotated(this, new RotatedEventArgs(this.imageRotate.Angle));
            this.ZoomLevelChanged(this, new ZoomLevelChangedEventArgs(this.imageScale.ScaleX));

            // Track widths follow the restored scale.
            this.UpdateTrackLogThickness();
        }

        /// <summary>
        /// Leaving the viewport clears mouseDown and starts a tile pass for the final view.
        /// </summary>
        private void viewport_MouseLeave(object sender, MouseEventArgs e)
        {
            mouseDown = false;
            new Thread(() =>
                {
                    UpdateTiles();
                }).Start();
        }

        /// <summary>
        /// Signals the running pass to stop, waits for it by taking and releasing loadingTilesLock,
        /// then clears the signal. The calling thread blocks until the pass ends.
        /// </summary>
        private void StopLoadingTiles()
        {
            stopTileLoader = true;
            lock (loadingTilesLock)
            {

            }
            stopTileLoader = false;
        }

        /// <summary>
        /// Runs on worker threads. It stops any earlier pass, then, under loadingTilesLock, reads
        /// UI state through Dispatcher.Invoke and clears tiles that are not needed. It loads the
        /// visible, unloaded tiles nearest the centre first, one Invoke per tile, so stopTileLoader
        /// can end the pass between tiles.
        /// </summary>
        private void UpdateTiles()
        {
            StopLoadingTiles();
            lock (loadingTilesLock)
            {
                // No full-size image means no tiles.
                if (App.ImageFullSize == System.Windows.Size.Empty)
                {
                    return;
                }

                var imageScaleX = this.Dispatcher.Invoke(() => imageScale.ScaleX);

                // At zoom 1 or below, or with deep zoom disabled or paused, every tile is cleared
                // and marked not loaded.
                if (imageScaleX <= 1 || this._deepZoomPaused || !this._enableDeepZoom)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        foreach (Image tile in tileContainer.Children)
                        {
                            tile.Source = null;
                            var tileData = tile.Tag as TileData;
                            tileData.IsLoaded = false;
                        }
                    });
                    return;
                }

                // GroupBy is deferred, so the grouping is recomputed from the current transforms
                // each time it is enumerated. Every enumeration below runs inside
                // Dispatcher.Invoke, on the UI thread. The key is whether a tile overlaps the
                // viewport.
                var imagesSplitByViewportOverlap = this.Dispatcher.Invoke(() =>
                {
                    var viewportRectangle = new Rect(0, 0, viewport.ActualWidth, viewport.ActualHeight);
                    return tileContainer.Children.Cast<Image>()
                     .Select(x => new RectWithViewportData(x, viewportRectangle, imageTransforms, imageRotate.Angle == 0))
                     .GroupBy(x => x.OverlapsViewport);
                });

                // Tiles that are off screen are released.
                this.Dispatcher.Invoke(() =>
                    {
                        if (imagesSplitByViewportOverlap.Any(x => !x.Key))
                        {
                            foreach (var image in imagesSplitByViewportOverlap.First(x => !x.Key))
                            {
                                image.Image.Source = null;
                                var imgTileData = image.Image.Tag as TileData;
                                imgTileData.IsLoaded = false;
                            }
                        }
                    });

                // An empty array when no tile overlaps the viewport.
                var toLoad = this.Dispatcher.Invoke(() =>
                {
                    if (!imagesSplitByViewportOverlap.Any(x => x.Key)) 
                    {
                        return new Image[0];
                    }

                    // Nearest first, skipping tiles that are already loaded.
                    return imagesSplitByViewportOverlap.First(x => x.Key)
                        .OrderBy(x => x.DistanceToCentre)
                        .Select(x => x.Image)
                        .Where(x => !((TileData)x.Tag).IsLoaded).ToArray();
                });

                for (var i = 0; i < toLoad.Length; i++)
                {
                    if (stopTileLoader)
                    {
                        break;
                    }
                    // Each tile loads in its own UI-thread call, so StopLoadingTiles can stop the
                    // loop between tiles.
                    this.Dispatcher.Invoke(this.LoadTile, toLoad[i]);

                }
            }
        }
        /// <summary>
        /// Classifies one tile against the viewport under the given transforms, and records its
        /// screen distance from the viewport centre.
        /// </summary>
        private class RectWithViewportData
        {
            public RectWithViewportData(Image image, Rect viewportRectangle, TransformGroup imageTransform, bool isSquareOn)
            {
                this.Image = image;

                var rect = ((TileData)image.Tag).RenderRect;

                var viewportCentre = viewportRectangle.Centre();

                var imageCentre = imageTransform.TransformUsingChildren(rect.Centre());
                this.DistanceToCentre = imageCentre.DistanceTo(viewportCentre);

                var rectCorners = new []
                                        {
                                             new Point(rect.Left, rect.Top),
                                             new Point(rect.Right, rect.Top),
                                             new Point(rect.Left, rect.Bottom),
                                             new Point(rect.Right, rect.Bottom)
                                        };
                var rectCornersInViewportCoordinates = rectCorners.Select(x => imageTransform.TransformUsingChildren(x));
                // The tile overlaps if any of its corners lands inside the viewport on screen.
                OverlapsViewport = rectCornersInViewportCoordinates.Any(x => viewportRectangle.Contains(x));

                // When the view is rotated, a tile with no corner on screen can still cover part
                // of the viewport. So the viewport corners are also mapped back into image
                // coordinates and tested against the tile; at angle 0 this second test is skipped.
                if (!OverlapsViewport && !isSquareOn)
                {
                    var viewportCorners = new[]
                                        {
                                             new Point(viewportRectangle.Left, viewportRectangle.Top),
                                             new Point(viewportRectangle.Right, viewportRectangle.Top),
                                             new Point(viewportRectangle.Left, viewportRectangle.Bottom),
                                             new Point(viewportRectangle.Right, viewportRectangle.Bottom)
                                        };

                    var viewportCornersInImageCoordinates = viewportCorners.Select(
                        x => imageTransform.InverseTransformUsingChildren(x));
                    OverlapsViewport = viewportCornersInImageCoordinates.Any(
                        x => rect.Contains(x));
                }
            }

            public bool OverlapsViewport { get; private set; }
            public double DistanceToCentre { get; private set; }
            public Image Image { get; private set; }
        }

        /// <summary>
        /// Entering the viewport sets mouseDown and stops tile loading on another thread.
        /// </summary>
        private void viewport_MouseEnter(object sender, MouseEventArgs e)
        {
            mouseDown = true;
            new Thread(() =>
                {
                    StopLoadingTiles();
                }).Start();
        }

        /// <summary>
        /// Write-only. Each set starts a tile pass, so tiles appear or clear at once.
        /// </summary>
        public bool EnableDeepZoom 
        { 
            set
            {
                this._enableDeepZoom = value;
                new Thread(() =>
                {
                    UpdateTiles();
                }).Start();
            }
        }

        /// <summary>
        /// Each set starts a tile pass, which clears all tiles while paused.
        /// </summary>
        public bool DeepZoomPaused 
        { 
            set
            {
                this._deepZoomPaused = value;
                new Thread(() =>
                {
                    UpdateTiles();
                }).Start();
            }
        }
    }
}
