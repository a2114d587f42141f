using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace MapSnapGPS2
{
    /// <summary>
    /// Various constants that can be set in the app.
    /// </summary>
    public static class Constants
    {
        // If we have not moved more than <Distance in metres> in the last <DistanceStandingStillSeconds> seconds,
        // stop recording. Testing seems to indicate that 20 m in 2 s works okay. Slight outdoor motions seem
        // to be reported as up to 11m of movement, so this value can't be set much lower. As soon as the
        // device moves out of the house, th good localization breaks down, it starts moving up to 50 metres
        // when standing still.
        //
        // When testing late at night in my driveway, a suitable value was not found: With 800 metres,
        // I received some movement all the way up to the end. With 20 metres, I got 2 chunks of movement
        // (the last 2 seconds, then the ~5 seconds before), which is pretty useless. 
        public static int StandingStillDistanceMetres = 20;

        // The maximum acceptable speed, in metres per second, when dragging a point arround. If the speed is going
        // over this value, we stop and display a message box. 200 m/s = 720 km/h; this is just to catch some kind
        // of mistake.
        public static int MaximumAcceptableSpeed = 200;

        // The threshold for 'very accurate' localization, at which we switch to High accuracy mode.
        public static double VeryAccurateHorizontalAccuracy = 18;

        // If the accuracy is below this value, we will record the location. Values above this are considered too
        // inaccurate, and will not be recorded.
        public static double AcceptableHorizontalAccuracyMetres = 36;

        // If we ever move further than [n] metres in a single update, assume we started a fresh track. Used to ignore
        // erroneous readings (ripples in the path) if we start a new track, then reloacte and start a new track
        // again after a couple of minutes of walking. The previous startpoint would then be included. Also ensures that
        // we at least started recording - happens often on my laptop when using wifi localization.
        public static int DiscontinuityDistance = 1500;

        // If we ever move less then [n] metres in a [m] minute interval, assume we're not really walking.
        public static int DiscontinuityTimeMinutes = 5;

        // The accuracy used in the simplification of the path geometry. The higher, the more clestered the ripples.
        // At 16, a bit stil remains in the ripples, at 20 they're totally flat, so 20 is the value that will be used. If the ripples aren't
        // flat, I think you get one pixel saw-tooth all over the map, slightly annoying.
        public static int SimplificationErrorMetres = 20;

        // The acuracy used in the simplification of the path geometry. The higher, the more clustered the points.
        public static double SimplificationErrorRadians = Math.PI / 18;

        // The accurateness of the calibration method.
        public static int AcceptableCalibrationDeviationAngleDegrees = 5;
        /// <summary>
        /// This is the allowed relative scale difference, 0.05 = 5%.
        /// </summary>
        public static float AcceptableCalibrationScaleDifferenceFraction = 0.05f;

        // The width of the track *line* - convert it to a 'band' (a polygon on the outside of the line) after recording it so
        // it is easier to see.
        public static double PathStrokeWidth = 2;

        // The width of the outer band, around the track.
        public static double PathWidth = 8;

        // How far off of the north orientation should we wait before starting the 1-2-3 sequence?
        public static double NorthOrientationToleranceDegrees = 2;

        // A tile is an NxN texture to prevent out of memory errors, usually. It doesn't have to be 200, but if it is not
        // too low, the GPU will hardware accelerate it correctly.
        public static int TileWidthPixels = 200;

        // Maximum size of any texture, N^2. Should we get the WriteableBitmap size out of memory, use a lower value. 
        // Testing on an emulated WP7, 2048^2 works, even on an 800x480 screen which should give 1024x1024 as a max texture size.
        public static int MaximumTextureSize = 2048;

        // The most track log points drawn when the log is handed to the map; a longer log is thinned to about this many.
        public static int MaximumDisplayedTrackPoints = 250;
    }
}
