/*
 * Converts between pixel positions on a map image and latitude/longitude. It works from
 * calibration points, each pairing a pixel position with a world position, plus an optional
 * explicit scale drawn as two image points a known number of metres apart. Every change to the
 * points or the scale calls BuildExtentsCache. That method builds one ImageExtents per pair of
 * points, or one from a lone point plus the scale, averages scale and rotation over them, and
 * rejects sets whose pairs disagree; the mutating methods roll back to the previous state on
 * rejection. Lookups in either direction pick a nearby pair of points for each axis and use that
 * pair's linear mapping. Subscribers to Scaled hear the new and old scaled state after each
 * successful rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Device.Location;
using System.Globalization;
namespace MapSnapGPS2
{
    /// <summary>
    /// The first argument is the scaled state after a rebuild and the second the state before it,
    /// so a handler can tell a change from a repeat.
    /// </summary>
    public delegate void ScaledHandler(bool scaled, bool wasScaled);
	public class Scaler
	{
        /// <summary>
        /// Together with the file name, image size, points and scale, this is only handed on to
        /// SaveData.
        /// </summary>
        private string imageHash;
        private string imageFilename;

        /// <summary>
        /// Set only when there is exactly one calibration point and an explicit scale; otherwise
        /// the rebuild clears it to null.
        /// </summary>
        private ImageExtents scaleImageExtents;


        /// <summary>
        /// Becomes false with no points, or with one point and no scale, and true after a
        /// successful build. A rejected multi-point build leaves it unchanged.
        /// </summary>
        private bool isScaled;
        public bool IsScaled
        {
            get
            {
                return isScaled;
            }
        }

        // We cache extents calculated from every possible pair of pixel-location to avoid
		// heavy calculations every time we need to translate world-location to pixel-location
		// and vice versa.
		private int imageHeightPixels;
		private int imageWidthPixels;
		/// <summary>
		/// Positions in this list are the indexes that GetCalibrationPoint, RemoveLocation and the
		/// Update methods take.
		/// </summary>
		private List<PixelLocation> calibrationPoints;
		/// <summary>
		/// One entry per unordered pair of calibration points, so n points give n(n-1)/2 entries;
		/// for example, 4 points give 6.
		/// </summary>
		private Dictionary<string,ImageExtents> imageExtents;
		/// <summary>
		/// Null when no explicit scale has been set. With two or more points it seeds
		/// calculatedScale, which the pair average then replaces.
		/// </summary>
		private PixelScale scale;
        /// <summary>
        /// Null when no rotation could be derived, and RotationRadians then reports 0.
        /// </summary>
        private double? calculatedRotation = null;
        /// <summary>
        /// Pixels per metre. A value of 0 means no scale is known, and GetScale reports that as
        /// false.
        /// </summary>
        private double calculatedScale;
        /// <summary>
        /// Backing delegate for the Scaled event; its accessors swap it atomically.
        /// </summary>
        private ScaledHandler bs;


        public Scaler(int imageWidth, int imageHeight,
            string imageFileName, string imageHash)
        {
            // The cache is not built here, so the scaler starts unscaled until a point or a scale
            // is supplied.
            calibrationPoints = new List<PixelLocation>();
            imageExtents = new Dictionary<string, ImageExtents>();
            imageHeightPixels = imageHeight;
            imageWidthPixels = imageWidth;
            this.imageHash = imageHash;
            this.imageFilename = imageFileName;
        }

        public int CalibrationPointCount
        {
            get
            {
                return calibrationPoints.Count;
            }
        }

        public void GetCalibrationPoint(int position, out double latitude, out double longitude,
            out float xPix, out float yPix)
        {
            // An index outside the list throws from the list indexer.
            PixelLocation l = calibrationPoints[position];
            latitude = l.latitude;
            longitude = l.longitude;
            xPix = l.xPixels;
            yPix = l.yPixels;
        }

        public void GetCalibrationPoint(int position, out double latitude, out double longitude)
        {
            // The pixel coordinates are fetched and then dropped.
            float x, y; GetCalibrationPoint(position, out latitude, out longitude, out x, out y);
        }

        public void RemoveLocation(int locationIndex)
        {
            // An index not below the count is ignored. After a removal the result of the rebuild
            // is not checked, and there is no rollback.
            if (calibrationPoints.Count > locationIndex)
            {
                calibrationPoints.RemoveAt(locationIndex);
                BuildExtentsCache();
            }
        }

        public void SetLocations(List<PixelLocation> locations)
        {
            // The given list becomes the working list. Unlike AddLocation, this path runs no
            // duplicate check and no rollback.
            calibrationPoints = locations;
            BuildExtentsCache();
        }

        internal bool AddLocation(float x, float y, double longitude, double latitude, out string errorMessage)
        {
            // With no match, FirstOrDefault yields default(PixelLocation), whose fields are all
            // zero. That equals Empty because Equals ignores id, so any real match compares
            // unequal. Pixels are matched exactly here, not within CalibrationPointExists' 4-pixel
            // box.
            if (this.calibrationPoints.FirstOrDefault(p => { return p.xPixels == x && p.yPixels == y; })
                != PixelLocation.Empty)
            {
                errorMessage = Localisation.Messages.DuplicateMapLocation;
                return false;
            }
            if (this.calibrationPoints.FirstOrDefault(p => { return p.latitude == latitude && p.longitude == longitude; }) 
                != PixelLocation.Empty)
            {
                errorMessage = Localisation.Messages.DuplicateWorldLocation;
                return false;
            }
            // The new point goes last, which is what the rollback below relies on.
            calibrationPoints.Add(new PixelLocation(x, y, latitude, longitude));
            if (!BuildExtentsCache(out errorMessage))
            {
                // Removing the last entry and rebuilding restores the cache, rotation and scale to
                // what they were before the call.
                calibrationPoints.RemoveAt(calibrationPoints.Count - 1);
                BuildExtentsCache();
                return false;
            }
            else
            {
                errorMessage = null;
                return true;
            }
        }

        internal void AddScale(Point p1, Point p2, double metres)
        {
            // Replaces any earlier scale. With no points, GetScale then already reports this scale
            // while IsScaled stays false.
            this.scale = new PixelScale(p1, p2, metres);
            BuildExtentsCache();
        }

        public void AddScale(PixelScale newScale)
        {
            this.scale = newScale;
            BuildExtentsCache();
        }

        public bool GetScale(out double pixelsPerMetre)
        {
            pixelsPerMetre = calculatedScale;
            // False only when calculatedScale is exactly 0: no explicit scale and fewer than two
            // points, or an explicit scale of 0 pixels per metre.
            return !(pixelsPerMetre == 0);
        }

        public bool HasExplicitScale
        {
            get
            {
                return scale != null;
            }
        }

        public double RotationRadians
        {
            get
            {
                if (!calculatedRotation.HasValue)
                {
                    return 0;
                }
                return calculatedRotation.Value;
            }
        }

        /// <summary>
        /// Rebuilds while discarding the consistency message, for callers that cannot or need not
        /// reject the new state.
        /// </summary>
        private void BuildExtentsCache()
        {
            string errorMessage;
            BuildExtentsCache(out errorMessage);
        }

		/// <summary>
		/// There are three cases. With no points, or one point without a scale, everything is
		/// cleared and the scaler is unscaled. With one point and a scale, a single extent comes
		/// from the scale, with rotation 0. With two or more points, every pair gets its own
		/// extent; for example, points A, B and C give AB, AC and BC. Scale and rotation are then
		/// averaged, and the set must pass IsExtentsCacheConsistent before it is accepted.
		/// </summary>
		private bool BuildExtentsCache(out string errorMessage)
		{
            bool wasScaled = isScaled;
			// Seeds the scale from the explicit scale so that the two single-point cases report
			// it. The multi-point case overwrites it below.
			calculatedScale = scale == null ? 0 : scale.PixelsPerMetre;
			if (calibrationPoints.Count == 0 || (calibrationPoints.Count==1 && scale == null) )
			{
				scaleImageExtents = null;				
                imageExtents.Clear();
                calculatedRotation = null;
                // The assignment sets isScaled and passes the new value in one step. The event
                // fires even when the scaler was already unscaled.
                OnScaled(isScaled = false, wasScaled);
                errorMessage = null;
                return true;
			}
			else if (calibrationPoints.Count==1 && scale!=null)
			{
				imageExtents.Clear();
				scaleImageExtents = CalculateExtents(calibrationPoints[0], scale);
                calculatedRotation = scaleImageExtents.Rotation;
                OnScaled(isScaled = true, wasScaled);
                errorMessage = null;
                return true;
			}
			else
			{
				// GetClosestPairWithoutEstimation takes the same lock while it reads entries, so
				// it never sees a half-built dictionary.
				lock (imageExtents)
				{
					imageExtents.Clear();
					for (int i = 0; i < calibrationPoints.Count; i++)
					{
						for (int j = i+1; j < calibrationPoints.Count; j++)
						{
							PixelLocation l1 = calibrationPoints[i];
							PixelLocation l2 = calibrationPoints[j];
							var key = GetKeyForPixelLocations(l1, l2);
							var extents = CalculateExtents(l1, l2);
							imageExtents[key] = extents;
						}
					}
                    calculatedScale = CalculateScaleFromExtents();
					CalculateRotationFromExtents(out calculatedRotation);
                    // On failure the method returns before isScaled changes and before the event
                    // fires. The rejected extents stay cached until the caller restores the old
                    // points and rebuilds.
                    if (!IsExtentsCacheConsistent(out errorMessage))
                    {
                        return false;
                    }
                    else
                    {
                        errorMessage = null;
                        OnScaled(isScaled = true, wasScaled);
                        return true;
                    }
				}
			}
		}

        private void OnScaled(bool scaled, bool wasScaled)
        {
            if (bs != null)
            {
                bs(scaled, wasScaled);
            }
        }

        /// <summary>
        /// A plain mean of each pair's pixels per metre. It is only reached with two or more
        /// points, so there is at least one extent and no division by zero.
        /// </summary>
        private double CalculateScaleFromExtents()
        {
            double scale = 0;
            double numExtents = 0;
            foreach (ImageExtents i in imageExtents.Values)
            {
                scale += i.PixelsPerMetre;
                numExtents++;
            }
            return scale / numExtents;
        }

        /// <summary>
        /// Compares every two extents that have a rotation. The angle difference is folded so that
        /// anything above π counts from the other side; for example, 350° becomes 10°. The scale
        /// difference is relative: |a−b|/max(a,b), so 0.0001 and 0.00012 degrees per pixel give
        /// about 0.167. Angle is checked first, then longitude, then latitude, and the first limit
        /// exceeded supplies the message.
        /// </summary>
        private bool IsExtentsCacheConsistent(out string errorMessage)
        {
            double maxAngularDifference = 0;
            double maxLatInconsistency=0;
            double maxLongInconsistency=0;

            ImageExtents[] exts = new ImageExtents[imageExtents.Count];
            imageExtents.Values.CopyTo(exts, 0);
            for (int i = 0; i < imageExtents.Count; i++)
            {
                for (int j = i+1; j < imageExtents.Count; j++)
                {
                    double? r1 = exts[i].Rotation;
                    double? r2 = exts[j].Rotation;
                    if (r1.HasValue && r2.HasValue)
                    {
                        double angularDiff = StaticUtils.UnfixAngleRadians(r1.Value - r2.Value);
                        if (angularDiff > Math.PI)
                        {
                            angularDiff = 2 * Math.PI - angularDiff;
                        }
                        if (angularDiff > maxAngularDifference)
                        {
                            maxAngularDifference = angularDiff;
                        }
                        double latInconsistency = Math.Abs(exts[i].ScaleLat - exts[j].ScaleLat) / Math.Max(exts[i].ScaleLat, exts[j].ScaleLat);
                        double longInconsistency = Math.Abs(exts[i].ScaleLong - exts[j].ScaleLong) / Math.Max(exts[i].ScaleLong, exts[j].ScaleLong);
                        if (latInconsistency > maxLatInconsistency)
                        {
                            maxLatInconsistency = latInconsistency;
                        }
                        if (longInconsistency > maxLongInconsistency)
                        {
                            maxLongInconsistency = longInconsistency;
                        }
                    }
                }
            }

            if (maxAngularDifference > Constants.AcceptableCalibrationDeviationAngleDegrees * Math.PI / 180)
            {
                errorMessage = string.Format(CultureInfo.InvariantCulture, Localisation.Messages.AngularDeviationFormat,
                    maxAngularDifference * 180 / Math.PI);
                return false;
            }
            if (maxLongInconsistency > Constants.AcceptableCalibrationScaleDifferenceFraction)
            {
                errorMessage = string.Format(CultureInfo.InvariantCulture, Localisation.Messages.LongitudinalScaleDeviationFormat, maxLongInconsistency);
                return false;
            }
            if (maxLatInconsistency > Constants.AcceptableCalibrationScaleDifferenceFraction)
            {
                errorMessage = string.Format(CultureInfo.InvariantCulture, Localisation.Messages.LatitudinalScaleDeviationFormat, maxLatInconsistency);
                return false;
            }
            else
            {
                errorMessage = null;
                return true;
            }
        }

        /// <summary>
        /// A circular mean: it averages the unit vectors rather than the angles. So 350° and 10°
        /// average to 0°, not 180°. Extents without a rotation are skipped, and if none has one the
        /// result is null.
        /// </summary>
        private void CalculateRotationFromExtents(out double? rotation)
        {
            int num = 0;
            double sumRotCos = 0;
            double sumRotSin = 0;
            foreach (ImageExtents i in imageExtents.Values)
            {
                if (i.Rotation.HasValue)
                {
                    sumRotCos += Math.Cos(i.Rotation.Value);
                    sumRotSin += Math.Sin(i.Rotation.Value);
                    num++;
                }
            }
            if (num == 0)
            {
                rotation = null;
            }
            else
            {
                sumRotCos /= num;
                sumRotSin /= num;
                rotation = StaticUtils.UnfixAngleRadians(Math.Atan2(sumRotSin, sumRotCos));
            }
        }


        public void SaveData()
        {
            MapCalibrationDataUtils.SaveCalibrationDataForMap(imageFilename,
                imageHash, imageWidthPixels, imageHeightPixels, calibrationPoints, scale);               
        }


        public bool GetWorldLocation(float pixelX, float pixelY, out double latitude, out double longitude)
		{
			// The explicit scale counts as one unit of calibration, so either one point plus a
			// scale or two points suffice.
			if ((this.HasExplicitScale ? 1 : 0) + calibrationPoints.Count < 2)
			{
				latitude = 0; longitude = 0;
				return false;
			}
			ImageExtents latExtent;
			ImageExtents longExtent;
			// With two or more points the extent found by horizontal pixel distance supplies
			// longitude, and the one found by vertical distance supplies latitude; each pair's
			// weaker axis may be estimated, so the axes are chosen separately.
			if (calibrationPoints.Count >= 2)
			{
                string latLongKey = GetExtentsKeyByMapLocation(pixelX, pixelY, true);
                string latLatKey = GetExtentsKeyByMapLocation(pixelX, pixelY, false);
				latExtent = imageExtents[latLongKey];
				longExtent = imageExtents[latLatKey];
			}
			else
			{
				latExtent = this.scaleImageExtents;
				longExtent = this.scaleImageExtents;
			}
			double dummy;
			// Each call computes both coordinates, and the one not wanted from that extent goes
			// into dummy.
			bool ok1 = latExtent.GetWorldLocation(pixelX, pixelY, out dummy, out longitude);
			bool ok2 = longExtent.GetWorldLocation(pixelX, pixelY, out latitude, out dummy);
			if (ok1)
				return ok2;
			else
				return false;
		}

		/// <summary>
		/// Distance is taken along one axis only. Array.Sort with a key array reorders calPoints in
		/// step with distances, so calPoints[0] is the point nearest the query along that axis.
		/// </summary>
		private void GetNearestCalibrationPointsByMapLocation(float pixelX, float pixelY, bool useHorizontalDistance,
			out PixelLocation p1, out PixelLocation p2)
		{
			float[] distances = new float[calibrationPoints.Count];
			for (int i = 0; i < calibrationPoints.Count; i++)
			{
				PixelLocation cal = this.calibrationPoints[i];
				if (useHorizontalDistance == true)
				{
					distances[i] = (float)Math.Abs(cal.xPixels - pixelX);
				}
				else
				{
					distances[i] = (float)Math.Abs(cal.yPixels - pixelY);
				}
			}
            PixelLocation[] calPoints = this.calibrationPoints.ToArray();
            Array.Sort(distances, calPoints);
            GetClosestPairWithoutEstimation(useHorizontalDistance, calPoints, out p1, out p2);
        }

        private void GetNearestCalibrationPointsByWorldLocation(double latitude, double longitude, bool useHorizontalDistance,
            out PixelLocation p1, out PixelLocation p2)
        {
            float[] distances = new float[calibrationPoints.Count];
            for (int i = 0; i < calibrationPoints.Count; i++)
            {
                PixelLocation cal = this.calibrationPoints[i];
                // Distance here is straight-line distance in degrees of latitude and longitude. It
                // is the same for both axis choices, so only the pair selection below differs by
                // axis.
                distances[i] = (float)Math.Sqrt(Math.Pow(cal.latitude - latitude, 2) + Math.Pow(cal.longitude - longitude, 2));
            }
            PixelLocation[] calPoints = this.calibrationPoints.ToArray();
            Array.Sort(distances, calPoints);
            GetClosestPairWithoutEstimation(useHorizontalDistance, calPoints, out p1, out p2);
        }

        /// <summary>
        /// p1 is the nearest point. The loop walks the others from nearest outward and keeps as p2
        /// the one most separated from p1 along the axis so far. It stops at the first pair whose
        /// extent measured that axis rather than estimating it. For example, with sorted x
        /// positions 100, 105 and 400, where the 100/105 pair estimates longitude: 105 is taken
        /// first, and then 400 replaces it. At least two points are needed, because the first
        /// iteration always sets p2 (any distance beats −1).
        /// </summary>
        private void GetClosestPairWithoutEstimation(bool useHorizontalDistance, PixelLocation[] pixels, out PixelLocation p1, out PixelLocation p2)
        {
            p1 = pixels[0];
            float dist = -1;
            p2 = PixelLocation.Empty;
            for (int i = 1; i < pixels.Length; i++)
            {
                float newDist = Math.Abs(useHorizontalDistance ? p1.xPixels - pixels[i].xPixels : p1.yPixels - pixels[i].yPixels);
                if (newDist > dist)
                {
                    p2 = pixels[i];
                    dist = newDist;
                }
                lock (this.imageExtents)
                {
                    // The key is order-independent, so the pair is found in the cache whichever of
                    // p1 and p2 came first when it was stored.
                    if (useHorizontalDistance && !imageExtents[GetKeyForPixelLocations(p1, p2)].LongitudeEstimated)
                        break;
                    if (!useHorizontalDistance && !imageExtents[GetKeyForPixelLocations(p1, p2)].LatitudeEstimated)
                        break;
                }
            }
        }

        private string GetExtentsKeyByWorldLocation(double latitude, double longitude, bool useHorizontalDistance)
        {
            PixelLocation l1, l2;
            GetNearestCalibrationPointsByWorldLocation(latitude, longitude, useHorizontalDistance, out l1, out l2);
            return GetKeyForPixelLocations(l1, l2);
        }

        private string GetExtentsKeyByMapLocation(float pixelX, float pixelY, bool useHorizontalDistance)
        {
            PixelLocation l1, l2;
            GetNearestCalibrationPointsByMapLocation(pixelX, pixelY, useHorizontalDistance, out l1, out l2);
            return GetKeyForPixelLocations(l1, l2);
        }

        public bool GetMapLocation(GeoCoordinate pos, out float pixelX, out float pixelY)
        {
            return GetMapLocation(pos.Latitude, pos.Longitude, out pixelX, out pixelY);
        }

        public bool GetMapLocation(double latitude, double longitude, out float pixelX, out float pixelY)
        {
            // Mirrors GetWorldLocation. It needs two units of calibration, and with two or more
            // points the extent picked by the horizontal choice supplies x while the vertical one
            // supplies y.
            if ((this.HasExplicitScale ? 1 : 0) + calibrationPoints.Count < 2)
            {
                pixelX = 0; pixelY = 0;
                return false;
            }
            ImageExtents latExtent;
            ImageExtents longExtent;
            if (calibrationPoints.Count >= 2)
            {
                string latLongKey = GetExtentsKeyByWorldLocation(latitude, longitude, true);
                string latLatKey = GetExtentsKeyByWorldLocation(latitude, longitude, false);
                latExtent = imageExtents[latLongKey];
                longExtent = imageExtents[latLatKey];
            }
            else
            {
                latExtent = this.scaleImageExtents;
                longExtent = this.scaleImageExtents;
            }
            float dummy;
            bool ok1 = latExtent.GetImageLocation(latitude, longitude, out pixelX, out dummy);
            bool ok2 = longExtent.GetImageLocation(latitude, longitude, out dummy, out pixelY);
            if (ok1)
                return ok2;
            else
                return false;
        }
		/// <summary>
		/// Orders the two ids by Guid comparison, so (a, b) and (b, a) give the same key: the
		/// larger id's text followed by the smaller's.
		/// </summary>
		private static string GetKeyForPixelLocations(PixelLocation p1, PixelLocation p2)
		{
			if (p1.id.CompareTo(p2.id) > 0)
			{
				return string.Format(CultureInfo.InvariantCulture, "{0}{1}", p1.id, p2.id);
			}
			else
			{
				return string.Format(CultureInfo.InvariantCulture, "{0}{1}", p2.id, p1.id);
			}
		}


		private ImageExtents CalculateExtents(PixelLocation l1, PixelLocation l2)
		{

			return new ImageExtents(l1, l2, this.imageWidthPixels, this.imageHeightPixels);
		}

        private ImageExtents CalculateExtents(PixelLocation l, PixelScale s)
        {
            return new ImageExtents(l, s, this.imageWidthPixels, this.imageHeightPixels);
        }

		#region Inner Classes
		/// <summary>
		/// A linear, rotated mapping anchored at one origin point, holding separate
		/// degrees-per-pixel factors for latitude and longitude.
		/// </summary>
		class ImageExtents
		{
            /// <summary>
            /// A north–south or east–west pixel component shorter than this, and shorter than the
            /// other component, is treated as too short to measure its own axis.
            /// </summary>
            private float criticalThreshold = 80;

			public double PixelsPerMetre;
			public double OriginLat;
			public double OriginLong;
			public double OriginXPixel;
			public double OriginYPixel;
			public double ScaleLat;//Degrees latitude per pixel
			public double ScaleLong;//Degrees longitude per pixel
			public double? Rotation = 0;// Angle (clockwise rotation in the image)
			public bool LatitudeEstimated;//Latitude is estimated instead of computed
			public bool LongitudeEstimated;

            /// <summary>
            /// Spreads the scale from the point to the four image edges: each edge's pixel distance
            /// divided by pixels per metre gives ground metres, projected north, east, south and
            /// west. For example, a 1000-pixel-tall image at 5 px/m spans 200 m, and ScaleLat is
            /// that span's latitude change divided by 1000. Rotation is fixed at 0, so the image is
            /// assumed north-up.
            /// </summary>
            public ImageExtents(PixelLocation l, PixelScale s, double imageWidth, double imageHeight)
            {
                this.PixelsPerMetre = s.PixelsPerMetre;
                double upImageLength = l.yPixels;
                double downImageLength = imageHeight - l.yPixels;
                double leftImageLength = l.xPixels;
                double rightImageLength = imageWidth - l.xPixels;
                double upGroundLength = upImageLength / this.PixelsPerMetre;
                double downGroundLength = downImageLength / this.PixelsPerMetre;
                double leftGroundLength = leftImageLength / this.PixelsPerMetre;
                double rightGroundLength = rightImageLength / this.PixelsPerMetre;
                double upLat, downLat, leftLong, rightLong, dummyLat, dummyLong;
                StaticUtils.PointFromDistance(l.latitude, l.longitude, 0, upGroundLength, out upLat, out dummyLong);
                StaticUtils.PointFromDistance(l.latitude, l.longitude, Math.PI / 2, rightGroundLength, out dummyLat, out rightLong);
                StaticUtils.PointFromDistance(l.latitude, l.longitude, Math.PI, downGroundLength, out downLat, out dummyLong);
                StaticUtils.PointFromDistance(l.latitude, l.longitude, 3 * Math.PI / 2, leftGroundLength, out dummyLat, out leftLong);
                this.Rotation = 0;
                this.OriginLat = l.latitude;
                this.OriginLong = l.longitude;
                this.OriginXPixel = l.xPixels;
                this.OriginYPixel = l.yPixels;
                this.ScaleLat = (upLat - downLat) / (upImageLength + downImageLength);
                this.ScaleLong = StaticUtils.UnfixAngleDegrees(rightLong - leftLong) / (leftImageLength + rightImageLength);
            }

			public ImageExtents(PixelLocation l1, PixelLocation l2, double imageWidth, double imageHeight)
			{
                //Rotation is clock wise; on the screen the y axis is upside down
                double screenAngleRadians = Math.PI / 2 - Math.Atan2((double)(l1.yPixels - l2.yPixels), (double)(l2.xPixels - l1.xPixels));

                double aabbAngleRadians;// Angle between l1 and l2 in Euclidean geometry
                StaticUtils.MetresBetweenPoints(l1.latitude, l1.longitude, l2.latitude, l2.longitude, out aabbAngleRadians);
                if (aabbAngleRadians < 0)
                    aabbAngleRadians += 2 * Math.PI;
				// The screen angle minus the ground angle gives how far the image is turned; a
				// negative result gets one full turn added.
				this.Rotation = screenAngleRadians - aabbAngleRadians;
				if(Rotation < 0 && Rotation != null)
					Rotation += 2 * Math.PI;

                // The straight-line pixel distance between the two points. The next lines split it
                // into the part along the ground angle's cosine (latitude) and its sine
                // (longitude).
                double deltaXPixels = Math.Sqrt(Math.Pow(l1.xPixels - l2.xPixels, 2) + Math.Pow(l1.yPixels - l2.yPixels, 2));
                double deltaXGroundPort = Math.Abs(deltaXPixels * Math.Cos(aabbAngleRadians));
                double deltaXGroundStarboard = Math.Abs(deltaXPixels * Math.Sin(aabbAngleRadians));
                // The absolute value of GetLatLongRatio at the mean latitude; when one axis is
                // estimated, it converts that axis's scale from the other's.
                double latScreenToReal = Math.Abs(StaticUtils.GetLatLongRatio((l1.latitude + l2.latitude) / 2));

                this.ScaleLong = Math.Abs(StaticUtils.FixAngleDegrees(l1.longitude - l2.longitude) / deltaXGroundStarboard);
                this.ScaleLat = Math.Abs((l1.latitude - l2.latitude) / deltaXGroundPort);

                // For example, points 200 pixels apart at a 10° ground angle have components of
                // about 197 and 35 pixels. Since 35 is below both 197 and 80, longitude is
                // estimated as ScaleLat divided by the ratio.
                this.LatitudeEstimated = deltaXGroundPort < deltaXGroundStarboard && deltaXGroundPort < criticalThreshold;
                this.LongitudeEstimated = deltaXGroundStarboard < deltaXGroundPort && deltaXGroundStarboard < criticalThreshold;

                if (this.LongitudeEstimated)
                {
                    this.ScaleLong = this.ScaleLat / latScreenToReal;
                }
                else if (this.LatitudeEstimated)
                {
                    this.ScaleLat = this.ScaleLong * latScreenToReal;
                }

                this.OriginLat = l1.latitude;
                this.OriginLong = l1.longitude;
                this.OriginXPixel = l1.xPixels;
                this.OriginYPixel = l1.yPixels;

                double realDistMetres = StaticUtils.MetresBetweenPoints(l1.latitude, l1.longitude, l2.latitude, l2.longitude);
                // Two points with identical coordinates give zero metres here. AddLocation and the
                // coordinate updates reject duplicate world positions before this point is reached.
                this.PixelsPerMetre = deltaXPixels / realDistMetres;
			}

			/// <summary>
			/// Turns the pixel offset from the origin by Rotation into north and east pixel
			/// components, then multiplies by degrees per pixel. For example, with rotation 0 and
			/// ScaleLong 0.0001, a point 100 pixels right of the origin lies 0.01° east. It always
			/// returns true.
			/// </summary>
			public bool GetWorldLocation(float locX, float locY, out double latitude, out double longitude)
			{
				double deltaXPixels = locX - this.OriginXPixel;
				double deltaYPixels = this.OriginYPixel - locY;//locY and OriginYPixel are swapped, because Silverlight measures from the top; otherwise we would have to negate the equation

				double angleRadians = Rotation == null ? 0 : (double)Rotation;
				double fudge = Math.Pow(Math.Cos(angleRadians),2) + Math.Pow(Math.Sin(angleRadians),2);
                double deltaLong = this.ScaleLong * (deltaXPixels * Math.Cos(angleRadians) - deltaYPixels * Math.Sin(angleRadians)) / fudge;
                double deltaLat = this.ScaleLat * (deltaYPixels * Math.Cos(angleRadians) + deltaXPixels * Math.Sin(angleRadians)) / fudge;

				longitude = this.OriginLong + deltaLong;
				latitude = this.OriginLat + deltaLat;
				longitude = StaticUtils.FixAngleDegrees(longitude);
				return true;
			}

			public void GetImageLocation(GeoCoordinate position, out float locX, out float locY)
			{
				this.GetImageLocation(position.Latitude, position.Longitude, out locX, out locY);
			}

			/// <summary>
			/// The inverse of GetWorldLocation. It converts the degree offsets to pixels first,
			/// then turns them back by Rotation; y is subtracted because screen y grows downward.
			/// It always returns true.
			/// </summary>
			public bool GetImageLocation(double latitude, double longitude, out float locX, out float locY)
			{
				double deltaLat = (latitude - this.OriginLat)/this.ScaleLat;
				double deltaLong = (longitude - this.OriginLong)/this.ScaleLong;
				double angleRadians = Rotation == null ? 0 : (double)Rotation;
				double deltaX = deltaLong * Math.Cos(angleRadians) + deltaLat * Math.Sin(angleRadians);
				double deltaY = deltaLat * Math.Cos(angleRadians) - deltaLong * Math.Sin(angleRadians);
				locX = (float)(this.OriginXPixel + deltaX);
				locY = (float)(this.OriginYPixel - deltaY);
				return true;	
			}
		}
		#endregion

        /// <summary>
        /// Both accessors retry until CompareExchange confirms that bs did not change between the
        /// read and the swap, so a concurrent add or remove is not lost.
        /// </summary>
        public event ScaledHandler Scaled
        {
            add
            {
                ScaledHandler newB, oldB;
                do
                {
                    oldB = this.bs;
                    newB = (ScaledHandler)Delegate.Combine(oldB, value);
                } while (oldB != System.Threading.Interlocked.CompareExchange(ref bs, newB, oldB));
            }
            remove
            {
                ScaledHandler newB, oldB;
                do
                {
                    oldB = this.bs;
                    newB = (ScaledHandler)Delegate.Remove(oldB, value);
                } while (oldB != System.Threading.Interlocked.CompareExchange(ref bs, newB, oldB));
            }
        }
        public bool UpdateLocationPixels(int positionIndex, float xPix, float yPix, out string errorMessage)
        {
            // PixelLocation is a struct, so agg is a copy. Changes reach the list only through the
            // assignment below, and orig keeps the old values, including the id, for the rollback.
            var agg = this.calibrationPoints[positionIndex];
            var orig = agg;
            agg.xPixels = xPix;
            agg.yPixels = yPix;
            this.calibrationPoints[positionIndex] = agg;
            // No duplicate check is made on pixel positions here; only the consistency check can
            // reject the move.
            if (!BuildExtentsCache(out errorMessage))
            {
                this.calibrationPoints[positionIndex] = orig;
                BuildExtentsCache();
                return false;
            }
            else
            {
                errorMessage = null;
                return true;
            }
        }

        internal bool UpdateLocationGPS(int positionIndex, double longitude,
            double latitude, out string errorMessage)
        {
            // The point's own index is excluded, so re-entering its current coordinates is not
            // counted as a duplicate.
            if (this.calibrationPoints.Where((p, i) => i != positionIndex && p.latitude == latitude && p.longitude == longitude).Any())
            {
                errorMessage = Localisation.Messages.DuplicateWorldLocation;
                return false;
            }
            var agg = this.calibrationPoints[positionIndex];
            var orig = agg;
            agg.latitude = latitude;
            agg.longitude = longitude;
            this.calibrationPoints[positionIndex] = agg;
            if (!BuildExtentsCache(out errorMessage))
            {
                this.calibrationPoints[positionIndex] = orig;
                BuildExtentsCache();
                return false;
            }
            else
            {
                errorMessage = null;
                return true;
            }

        }
        internal bool CalibrationPointExists(float x, float y)
        {
            // A strict 4-pixel box on each axis, so a point 3.9 pixels away on both axes counts as
            // existing but one at 4.0 does not.
            const int pixelRange = 4;
            foreach (PixelLocation pl in calibrationPoints)
            {
                if (Math.Abs(x - pl.xPixels) < pixelRange &&
                    Math.Abs(y - pl.yPixels) < pixelRange)
                {
                    return true;
                }
            }
            return false;
        }

        internal void RemoveScale()
        {
            // Only changes the mapping when exactly one point is left, which then becomes
            // unscaled.
            this.scale = null;
            BuildExtentsCache();
        }

        internal bool UpdateLocation(int positionIndex, double longitude, double latitude, 
            float xPix, float yPix, out string errorMessage)
        {
            // The same duplicate rule as UpdateLocationGPS; pixel and world coordinates are then
            // replaced together and rolled back together.
            if (this.calibrationPoints.Where((p, i) => i != positionIndex && p.latitude == latitude && p.longitude == longitude).Any())
            {
                errorMessage = Localisation.Messages.DuplicateWorldLocation;
                return false;
            }
            var agg = this.calibrationPoints[positionIndex];
            var orig = agg;
            agg.latitude = latitude;
            agg.longitude = longitude;
            agg.xPixels = xPix;
            agg.yPixels = yPix;
            this.calibrationPoints[positionIndex] = agg;
            if (!BuildExtentsCache(out errorMessage))
            {
                this.calibrationPoints[positionIndex] = orig;
                BuildExtentsCache();
                return false;
            }
            else
            {
                errorMessage = null;
                return true;
            }
        }

        internal Point GetScaleEndPoint(int editingScalePoint)
        {
            // 1 selects the first end and any other value selects the second. An explicit scale
            // must exist.
            if (editingScalePoint == 1)
            {
                return this.scale.point1;
            }
            return this.scale.point2;
        }

        public bool IsNorthOriented
        {
            get
            {
                // True when the rotation is within the tolerance above 0 or below a full turn. For
                // example, with a 5° tolerance, 3° and 357° both count as north-oriented. With no
                // rotation known, RotationRadians is 0, so this is true.
                if (this.RotationRadians 
                    <= Constants.NorthOrientationToleranceDegrees * Math.PI / 180)
                {
                    return true;
                }
                if (2*Math.PI - this.RotationRadians
                    <= Constants.NorthOrientationToleranceDegrees * Math.PI / 180)
                {
                    return true;
                }
                return false;
            }
        }
	}
    /// <summary>
    /// A value type: the list holds copies, so changing a fetched point has no effect until it is
    /// stored back. Each constructor call draws a new id, and the id is used only for cache keys.
    /// </summary>
    public struct PixelLocation
    {
        public float xPixels;
        public float yPixels;
        public double latitude;
        public double longitude;
        public Guid id;

        public PixelLocation(float xPixels, float yPixels, double latitude, double longitude)
        {
            this.xPixels = xPixels;
            this.yPixels = yPixels;
            this.latitude = latitude;
            this.longitude = longitude;
            this.id = Guid.NewGuid();
        }

        public static PixelLocation Empty
        {
            get
            {
                // Each access creates a new id, but equality ignores ids, so every Empty compares
                // equal to any all-zero point.
                return new PixelLocation(0, 0, 0, 0);
            }
        }

        public static bool operator ==(PixelLocation p1, PixelLocation p2)
        {
            return p1.Equals(p2);
        }

        public static bool operator !=(PixelLocation p1, PixelLocation p2)
        {
            return !(p1 == p2);
        }

        public override bool Equals(object obj)
        {
            // A non-PixelLocation argument makes the cast throw. Only the four coordinates are
            // compared, so points with the same coordinates and different ids are equal.
            PixelLocation p = (PixelLocation)obj;
            return (p.xPixels == xPixels && p.yPixels == yPixels &&
                p.latitude == latitude && p.longitude == longitude);
        }

        public override int GetHashCode()
        {
            return (int)((this.xPixels + this.xPixels + this.latitude + this.longitude) % int.MaxValue);
        }

    }
    /// <summary>
    /// Two image points and the real distance between them in metres, used to scale a map from a
    /// single calibration point.
    /// </summary>
    public class PixelScale
    {
		public Point point1;
		public Point point2;
		public double distanceMetres;
		public Guid id;
		
		public PixelScale(double p1x, double p1y, double p2x, double p2y, double distanceMetres)
			: this(new Point(p1x,p1y), new Point(p2x,p2y), distanceMetres)
        {
        }

		public PixelScale(Point p1, Point p2, double distanceMetres)
		{
			this.point1 = p1;
			this.point2 = p2;
			this.distanceMetres = distanceMetres;
			this.id = Guid.NewGuid();
		}
		
		public double PixelsPerMetre
		{
			get {
				// For example, ends at (0,0) and (300,400) are 500 pixels apart, and over 100
				// metres that gives 5 pixels per metre. A distance of 0 metres divides by zero.
				double pixels = Math.Sqrt(Math.Pow(this.point1.X - this.point2.X,2)+ Math.Pow(this.point1.Y - this.point2.Y, 2));
				return pixels / this.distanceMetres;
			}		}
    }
}
