/*
 * Helpers for a GPS mapping app: geodesy on the WGS84 ellipsoid, text formatting and a few small
 * utilities. GetUTM turns latitude and longitude into a UTM grid reference string. The two
 * MetresBetweenPoints overloads find the distance and initial bearing between two points, and
 * PointFromDistance finds the point reached from a start point, a bearing and a distance; both use
 * Vincenty's iterative ellipsoid formulas. The remaining methods format distances, angles,
 * courses, signal precision and version text, wrap angles, choose round scale numbers and limit
 * texture sizes. The only shared state is the license flag, which is read once.
 */
using System;
using System.Windows;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using MapSnapGPS2.Localisation;

namespace MapSnapGPS2
{
    public static class StaticUtils
    {
        #region WGS84 Constants
        // earth's mean radius = 6,371km
        const double wgs84_major = 6378.137;//earth_radius or equatorial radius 6,378.137
        const double wgs84_minor = 6356.7523142;//polar radius
        const double wgs84_flattening = 0.0033528106647474805; // 1/298.257223563

        #endregion

        /// <summary>
        /// Returns zone number and band letter, then a 7-digit easting and a 7-digit northing in
        /// metres, separated by spaces. It uses a transverse Mercator series expansion about the
        /// zone's central meridian.
        /// </summary>
        public static string GetUTM(double latitude, double longitude)
        {
            const double k0 = 0.9996;

            // Scaling both axes by k0 puts the central scale factor 0.9996 into the meridional arc
            // and the radii, so no later step applies k0 again.
            double scaledWgs84Major = wgs84_major * 1000 * k0;
            double scaledWgs84Minor = wgs84_minor * 1000 * k0;
            // With phi0 and falseNorthing both zero, the northing is measured from the equator,
            // and phiDifference and phiSum both equal phi.
            double phi0 = 0;
            double falseNorthing = 0;
            double fe = 500000.0;
            // n is the ellipsoid's third flattening. The meridional arc series below is expanded
            // in its powers.
            double n = (scaledWgs84Major - scaledWgs84Minor) / (scaledWgs84Major + scaledWgs84Minor);
            double n2 = n * n;
            double n3 = n2 * n;
            double e2 = ((scaledWgs84Major * scaledWgs84Major) - (scaledWgs84Minor * scaledWgs84Minor)) / (scaledWgs84Major * scaledWgs84Major);
            double phi = latitude * Math.PI / 180;
            double lambda = longitude * Math.PI / 180;
            double sinPhi = Math.Sin(phi);
            double cosPhi = Math.Cos(phi);
            double t = sinPhi / cosPhi;
            double t2 = t * t;
            double cosPhiSquared = cosPhi * cosPhi;
            double cosPhiCubed = cosPhiSquared * cosPhi;
            double phiDifference = phi - phi0;
            double phiSum = phi + phi0;
            // This is the central meridian in degrees of the standard 6° zone. For example,
            // longitude 14.2 gives floor(2.37)=2, so 2*6+3=15. Longitude -0.12 gives
            // floor(-0.02)=-1, so -3.
            double longitudeZoneNumber = Math.Floor(longitude / 6) * 6 + 3;

            // svalbard exception
            if (latitude >= 72 && longitude >= 0)
            {
                // North of 72° the central meridians 3, 15, 27 and 39 select the widened zones 31,
                // 33, 35 and 37. Longitudes of 42° and above keep the standard value.
                if (longitude < 9)
                {
                    longitudeZoneNumber = 3;
                }
                else if (longitude < 21)
                {
                    longitudeZoneNumber = 15;
                }
                else if (longitude < 33)
                {
                    longitudeZoneNumber = 27;
                }
                else if (longitude < 42)
                {
                    longitudeZoneNumber = 39;
                }
            }

            // norway exception
            if (latitude >= 56 && latitude < 64 && longitude >= 3 && longitude < 12)
            {
                // Central meridian 9 is zone 32, which covers this whole 56–64°N, 3–12°E block.
                longitudeZoneNumber = 9;
            }

            double CentralMeridian = longitudeZoneNumber * Math.PI / 180;

            // Compute the meridional arc
            double arc1 = phiDifference * (1 + n + 1.25 * (n2 + n3));
            double arc2 = Math.Sin(phiDifference) * Math.Cos(phiSum) * (3 * (n + n2 + 0.875 * n3));
            double arc3 = Math.Sin(2 * phiDifference) * Math.Cos(2 * phiSum) * (1.875 * (n2 + n3));
            double arc4 = Math.Sin(3 * phiDifference) * Math.Cos(3 * phiSum) * 35 / 24 * n3;
            // Multiplying by the scaled minor axis gives metres along the meridian from the
            // equator, already scaled by k0.
            double meridionalArc = (arc1 - arc2 + arc3 - arc4) * scaledWgs84Minor;

            // Radii of curvature
            double psi1 = 1 - e2 * sinPhi * sinPhi;
            // rho1 is the radius of curvature in the prime vertical and M the radius along the
            // meridian. eta2 is derived from their ratio.
            double rho1 = scaledWgs84Major / Math.Pow(psi1, 0.5);
            double M = rho1 * (1 - e2) / psi1;
            double eta2 = (rho1 / M) - 1;

            // This is the longitude offset from the central meridian in radians. The northing and
            // easting series are polynomials in it.
            double lambda_0 = lambda - CentralMeridian;
            double lambda_0Squared = lambda_0 * lambda_0;
            double lambda_0Fourth = lambda_0Squared * lambda_0Squared;

            // Compute the northing
            double termI = meridionalArc + falseNorthing;
            double termII = rho1 / 2 * sinPhi * cosPhi;
            double termIII = rho1 / 24 * sinPhi * cosPhiCubed * (5 - t2 + 9 * eta2);
            double termIIIA = rho1 / 720 * sinPhi * cosPhiCubed * cosPhiSquared * (61 - 58 * t2 + t2 * t2);
            double northing = termI + lambda_0Squared * termII + lambda_0Fourth * termIII + lambda_0Fourth * lambda_0Squared * termIIIA;

            if (latitude < 0)
            {
                // Southern latitudes get a false northing of 10,000,000 m, so their northings stay
                // positive.
                northing += 10000000.0;
            }

            // Compute the easting
            double termIV = rho1 * cosPhi;
            double termV = rho1 / 6 * cosPhiCubed * (rho1 / M - t2);
            double termVI = rho1 / 120 * cosPhiCubed * cosPhiSquared;
            termVI *= 5 - 18 * t2 + t2 * t2 + 14 * eta2 - 58 * t2 * eta2;
            // The false easting of 500,000 m makes a point on the central meridian come out at
            // 500000.
            double easting = fe + lambda_0 * termIV + lambda_0Squared * lambda_0 * termV + lambda_0Fourth * lambda_0 * termVI;

            // Both values are rounded to whole metres, so invariant ToString produces digits with
            // no decimal part.
            easting = Math.Round(easting);
            northing = Math.Round(northing, 0);

            string longNum = Math.Abs(easting).ToString(System.Globalization.CultureInfo.InvariantCulture);
            string latNum = Math.Abs(northing).ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Pad to 7 digits. For example, an easting of 500000 becomes "0500000".
            while (longNum.Length < 7)
                longNum = "0" + longNum;

            while (latNum.Length < 7)
                latNum = "0" + latNum;

            // Zone number from the central meridian: 15 gives 12/6+31=33, and -3 gives 30.
            double number1 = (longitudeZoneNumber - 3) / 6 + 31;
            string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ";
            // Bands are 8° tall, starting at -80. The +12 skips the ten southern bands plus A and
            // B in the letter list. For example, latitude 51 gives floor(6.375)+12=18, which is
            // 'U', and latitude 0 gives 12, which is 'N'.
            int latiCount = (int)Math.Floor(latitude / 8) + 10 + 2;

            string zoneLetter = letters.Substring(latiCount, 1);
            // Latitude 80 gives index 22, which is 'Y', and higher latitudes give 'Z'. Both become
            // 'X', so band X reaches the pole here.
            if (zoneLetter[0] > 'X' || zoneLetter.Length > 1)
                zoneLetter = "X";

            // The zone number prints without decimals, followed directly by the letter. For
            // example, a point on zone 33's central meridian in band U starts "33U 0500000 ".
            string gridReference = string.Format(CultureInfo.InvariantCulture, "{0:F0}{1} {2} {3}", number1, zoneLetter, longNum, latNum);

            return gridReference;
        }

        /// <summary>
        /// Calculates the distance, in metres, between two points
        /// </summary>
        /// <remarks>
        /// Borrowed from http://www.movable-type.co.uk/scripts/latlong-vincenty.html
        /// </remarks>
        public static double MetresBetweenPoints(double lat1, double long1, double lat2, double long2)
        {
            // The bearing is computed and then discarded.
            double nullCourse;
            return MetresBetweenPoints(lat1, long1, lat2, long2, out nullCourse);
        }

        /// <summary>
        /// Calculates the distance, in metres, between two points, and the course (bearing) from the first to the second
        /// </summary>
        /// <remarks>
        /// Borrowed from http://www.movable-type.co.uk/scripts/latlong-vincenty.html
        /// </remarks>
        public static double MetresBetweenPoints(double lat1, double long1, double lat2, double long2, out double course)
        {
            // Degrees are converted to radians. The trailing symbols name the standard Vincenty
            // variables.
            double x = long1 * Math.PI / 180.0;//λ1
            double y = lat1 * Math.PI / 180.0;//φ1
            double x2 = long2 * Math.PI / 180.0;//λ2
            double y2 = lat2 * Math.PI / 180.0;//φ2

            // course stays 0 whenever the method returns early.
            course = 0.0;

            // Calculate the distance between the two points
            double L = x2 - x;
            // Reduced latitudes on the auxiliary sphere.
            double U1 = Math.Atan((1 - wgs84_flattening) * Math.Tan(y));
            double U2 = Math.Atan((1 - wgs84_flattening) * Math.Tan(y2));
            double sinU1 = Math.Sin(U1);
            double cosU1 = Math.Cos(U1);
            double sinU2 = Math.Sin(U2);
            double cosU2 = Math.Cos(U2);
            double lambda = L;
            // Starting lambdap at 2π makes the loop condition hold on entry for ordinary longitude
            // differences.
            double lambdap = Math.PI * 2;
            int iterLimit = 20;
            double cosSqAlpha = 0.0;
            double sinSigma = 0.0;
            double cos2SigmaM = 0.0;
            double cosSigma = 0.0;
            double sigma = 0.0;

            double sinLambda = 0.0;
            double cosLambda = 0.0;

            // Refine the longitude difference on the auxiliary sphere until two successive values
            // differ by no more than 1e-11 radians, or 20 passes have run.
            while (Math.Abs(lambda - lambdap) > Math.Pow(10, -11) && iterLimit > 0)
            {
                sinLambda = Math.Sin(lambda);
                cosLambda = Math.Cos(lambda);
                sinSigma = Math.Sqrt((cosU2 * sinLambda) * (cosU2 * sinLambda) + (cosU1 * sinU2 - sinU1 * cosU2 * cosLambda) * (cosU1 * sinU2 - sinU1 * cosU2 * cosLambda));

                // Coincident points return 0 at once, before sinAlpha divides by sinSigma.
                if (sinSigma == 0)
                {
                    // co-incident points
                    return 0.0;
                }

                cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosLambda;
                sigma = Math.Atan2(sinSigma, cosSigma);
                double sinAlpha = cosU1 * cosU2 * sinLambda / sinSigma;

                cosSqAlpha = 1 - (sinAlpha * sinAlpha);

                // cosSqAlpha is zero for a line along the equator. cos2SigmaM is then set to 0
                // instead of dividing by zero.
                if (cosSqAlpha != 0)
                {
                    cos2SigmaM = cosSigma - 2 * (sinU1 * sinU2 / cosSqAlpha);
                }
                else
                {
                    cos2SigmaM = 0.0;
                }

                double C = (wgs84_flattening / 16) * cosSqAlpha * (4 + wgs84_flattening * (4 - 3 * cosSqAlpha));
                // The previous value is kept for the convergence test.
                lambdap = lambda;
                lambda = L + (1 - C) * wgs84_flattening * sinAlpha * (sigma + C * sinSigma * (cos2SigmaM + C * cosSigma * (-1 + 2 * (cos2SigmaM * cos2SigmaM))));
                iterLimit--;
            }

            // When the limit runs out, the result is 0, the same value reported for coincident
            // points.
            if (iterLimit == 0)
                return 0.0;
            // u2 is a ratio of squared axes, so using kilometres here has no effect on it.
            double u2 = cosSqAlpha * ((wgs84_major * wgs84_major) - (wgs84_minor * wgs84_minor)) / (wgs84_minor * wgs84_minor);
            double A = 1 + (u2 / 16384) * (4096 + u2 * (-768 + u2 * (320 - 175 * u2)));
            double B = (u2 / 1024) * (256 + u2 * (-128 + u2 * (74 - 47 * u2)));
            double deltaSigma = B * sinSigma * (cos2SigmaM + (B / 4) * (cosSigma * (-1 + 2 * (cos2SigmaM * cos2SigmaM)) - (B / 6) * cos2SigmaM *
                (-3 + 4 * (sinSigma * sinSigma)) * (-3 + 4 * (cos2SigmaM * cos2SigmaM))));
            // This distance is in kilometres because wgs84_minor is.
            double distance = wgs84_minor * A * (sigma - deltaSigma);

            // Calculate the course (bearing)

            double bearing = Math.Atan2(cosU2 * sinLambda, cosU1 * sinU2 - sinU1 * cosU2 * cosLambda);
            double viceBearing = Math.Atan2(cosU1 * sinLambda, -sinU1 * cosU2 + cosU1 * sinU2 * cosLambda);

            // The initial bearing is in radians, from -π to π, measured clockwise from north with
            // east positive.
            course = bearing;

            // Kilometres to metres.
            return distance * 1000;
        }


        /// <summary>
        /// Vincenty's direct method. angleRadians is the initial bearing clockwise from north. The
        /// new position is returned in degrees, and the method always returns true.
        /// </summary>
        public static bool PointFromDistance(double latitude, double longitude, double angleRadians, double distanceMetres, out double newLatitude, out double newLongitude)
        {
            double y1 = latitude * Math.PI / 180.0;

            // The axes are in metres here, so distanceMetres is used with no unit conversion.
            const double a = 6378137;
            const double b = 6356752.3142;
            const double f = wgs84_flattening;

            double s = distanceMetres;
            double sinAlpha1 = Math.Sin(angleRadians);
            double cosAlpha1 = Math.Cos(angleRadians);

            double tanU1 = (1 - f) * Math.Tan(y1);
            double cosU1 = 1 / Math.Sqrt(1 + tanU1 * tanU1);
            double sinU1 = tanU1 * cosU1;

            // sigma1 is the angular distance on the auxiliary sphere from the equator to the start
            // point along the geodesic.
            double sigma1 = Math.Atan2(tanU1, cosAlpha1);
            double sinAlpha = cosU1 * sinAlpha1;
            double cosSqAlpha = 1 - sinAlpha * sinAlpha;

            double uSq = cosSqAlpha * (a * a - b * b) / (b * b);

            double A = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
            double B = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));

            // First estimate of the angular distance, ignoring the ellipsoid correction.
            double sigma = s / (b * A);
            double sigmaP = 2 * Math.PI;
            double cos2SigmaM = 0;
            double sinSigma = 0;
            double cosSigma = 0;
            double deltaSigma = 0;
            // Repeat until the angular distance changes by no more than 1e-12 radians. sigmaP
            // starting at 2π makes the first pass run.
            while (Math.Abs(sigma - sigmaP) > 1e-12)
            {
                cos2SigmaM = Math.Cos(2 * sigma1 + sigma);
                sinSigma = Math.Sin(sigma);
                cosSigma = Math.Cos(sigma);
                deltaSigma = B * sinSigma * (cos2SigmaM + B / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM) - B / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));
                sigmaP = sigma;
                sigma = s / (b * A) + deltaSigma;
            }

            double tmp = sinU1 * sinSigma - cosU1 * cosSigma * cosAlpha1;

            double phi2 = Math.Atan2(sinU1 * cosSigma + cosU1 * sinSigma * cosAlpha1, (1 - f) * Math.Sqrt(sinAlpha * sinAlpha + tmp * tmp));
            double lambda = Math.Atan2(sinSigma * sinAlpha1, cosU1 * cosSigma - sinU1 * sinSigma * cosAlpha1);
            double C = f / 16 * cosSqAlpha * (4 + f * (4 - 3 * cosSqAlpha));

            // L converts the auxiliary-sphere longitude change into the change on the ellipsoid.
            double L = lambda - (1 - C) * f * sinAlpha *
                (sigma + C * sinSigma * (cos2SigmaM + C * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));

            Math.Atan2(sinAlpha, -tmp);  // final bearing

            newLatitude = phi2 * 180 / Math.PI;
            // The longitude is wrapped to -180..180. For example, 179 plus a 2° change gives 181,
            // which becomes -179.
            newLongitude = FixAngleDegrees(longitude + L * 180 / Math.PI);
            return true;
        }

        /// <summary>
        /// Returns the cosine of the reduced latitude. This is 1 at the equator and falls toward 0
        /// near the poles. At 60° it is slightly above 0.5, because the reduced latitude is a
        /// little smaller than the geodetic one.
        /// </summary>
        public static double GetLatLongRatio(double latitude)
        {
            double phi = latitude * Math.PI / 180.0;//φ1
            double theta = Math.Atan((1 - wgs84_flattening) * Math.Tan(phi));
            Math.Cos(Math.Abs(phi));
            double metreRatioY = Math.Cos(Math.Abs(theta));
            return metreRatioY;
        }

        /// <summary>
        /// Formats the current local time as year-month-day, then hours and minutes with no
        /// separator between them. Invariant culture keeps the digits and dashes the same on every
        /// device.
        /// </summary>
        public static string GetDateStamp()
        {
            DateTime utcTime = DateTime.Now;
            return string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HHmm}", utcTime);
        }

        internal static string GenerateDistanceStringMetric(double metres)
        {
            // magistude is ceil(log10(metres)). 0.005 gives -2, so millimetres. 0.5 gives 0, so
            // centimetres. 250 gives 3, so metres. 1500 gives 4, so 1.5 kilometres. Exactly 1000
            // gives 3, so it prints as 1000 metres.
            int magistude = (int)Math.Ceiling(Math.Log10(metres));

            if (magistude <= -2)
            {
                return (string.Format(CultureInfo.InvariantCulture, "{0:0.##}{1}", metres * 1000, Strings.MillimetresAbbreviation));
            }
            else if (magistude <= 0)
            {
                return (string.Format(CultureInfo.InvariantCulture, "{0:0.##}{1}", metres * 100, Strings.CentimetresAbbreviation));
            }
            else if (magistude <= 3)
            {
                return (string.Format(CultureInfo.InvariantCulture, "{0:0.##}{1}", metres, Strings.MetresAbbreviation));
            }
            else if (magistude <= 6)
            {
                return (string.Format(CultureInfo.InvariantCulture, "{0:0.##}{1}", metres / 1000, Strings.KilometresAbbreviation));
            }
            else if (magistude <= 9)
            {
                return (string.Format(CultureInfo.InvariantCulture, "{0:0.##}{1}", metres / 1000000, Strings.MegametresAbbreviation));
            }
            // Magnitudes above 9, meaning more than 1e9 metres, give "N/A".
            return "N/A";
        }

        /// <summary>
        /// Uses the largest of miles, feet and inches whose value is at least 1. For example, 800 m
        /// is about half a mile, so it prints as about 2624.67 feet. Anything under a foot prints
        /// in inches.
        /// </summary>
        internal static string GenerateDistanceStringImperial(double metres)
        {
            double miles = DistanceConverter.ConvertDistance(metres, "metres", "miles");
            if (miles >= 1.0)
            {
                return (string.Format(CultureInfo.InvariantCulture, "{0:0.##}{1}", miles, Strings.MilesAbbreviation));
            }

            double feet = DistanceConverter.ConvertDistance(metres, "metres", "feet");
            if (feet >= 1.0)
            {
                return (string.Format(CultureInfo.InvariantCulture, "{0:0.##}{1}", feet, Strings.FeetAbbreviation));
            }

            double inches = DistanceConverter.ConvertDistance(metres, "metres", "inches");
            return (string.Format(CultureInfo.InvariantCulture, "{0:0.##}{1}", inches, Strings.InchesAbbreviation));
        }

        public static double FixAngleDegrees(double degrees)
        {
            // C# % keeps the sign of the dividend, so after this step -360 < degrees < 360. The
            // fold below then gives -180..180. For example, 370 becomes 10, -190 becomes 170, and
            // 540 stays at 180.
            degrees %= 360;
            if (degrees < -180)
                degrees += 360;
            else if (degrees > 180)
                degrees -= 360;
            return degrees;
        }

        public static double FixAngleRadians(double radians)
        {
            // Same folding as FixAngleDegrees in radians, giving -π..π.
            radians %= Math.PI * 2;
            if (radians < -Math.PI)
                radians += Math.PI * 2;
            else if (radians > Math.PI)
                radians -= Math.PI * 2;
            return radians;
        }

        public static double UnfixAngleDegrees(double degrees)
        {
            // Wraps into 0 up to but not including 360. For example, -90 becomes 270 and 720
            // becomes 0.
            degrees %= 360;
            if (degrees < 0)
                return degrees + 360;
            return degrees;
        }

        public static double UnfixAngleRadians(double radians)
        {
            // Wraps into 0 up to but not including 2π, in the same way as UnfixAngleDegrees.
            radians %= Math.PI * 2;
            if (radians < 0)
                return radians + Math.PI * 2;
            return radians;
        }

        /// <summary>
        /// Picks a round number just under uBound but above lBound, working on the top two or three
        /// significant digits. For example, bounds 873 and 600 use magnitude 1, giving tests 87 and
        /// 60; no multiple of 50 lies above 60, so 75 from step 25 wins and is returned as 750.
        /// </summary>
        public static double GetNicestNumber(double uBound, double lBound)
        {
            // Subtracting 2 keeps two or three leading digits. 1000 gives 3-2=1, so the test value
            // is 100. 0.5 gives 0-2=-2, so the test value is 50.
            int magnitude = (int)Math.Ceiling(Math.Log10(uBound)) - 2;
            int uBoundTest = (int)Math.Floor(uBound * Math.Pow(10, -magnitude));
            int lBoundTest = (int)Math.Floor(lBound * Math.Pow(10, -magnitude));

            // If no step clears the lower bound, uBoundTest itself is kept. For example, bounds
            // 873 and 860 give 87 and 86, every step above 1 fails, and the result is 870.
            int bestNum = uBoundTest;
            int newTest;
            // The first step whose multiple lies above the lower bound wins, so the rounder steps
            // are tried first.
            if ((newTest = (int)(50 * Math.Floor(uBoundTest / 50f))) > lBoundTest)
                bestNum = newTest;
            else if ((newTest = (int)(25 * Math.Floor(uBoundTest / 25f))) > lBoundTest)
                bestNum = newTest;
            else if ((newTest = (int)(20 * Math.Floor(uBoundTest / 20f))) > lBoundTest)
                bestNum = newTest;
            else if ((newTest = (int)(10 * Math.Floor(uBoundTest / 10f))) > lBoundTest)
                bestNum = newTest;
            else if ((newTest = (int)(5 * Math.Floor(uBoundTest / 5f))) > lBoundTest)
                bestNum = newTest;
            else if ((newTest = (int)(2 * Math.Floor(uBoundTest / 2f))) > lBoundTest)
                bestNum = newTest;
            else if ((newTest = (int)(Math.Floor((double)uBoundTest))) > lBoundTest)
                bestNum = newTest;

            // Scale back. The result never exceeds uBound.
            double output = bestNum * Math.Pow(10, magnitude);
            return output;
        }

        /// <summary>
        /// Smaller precision values mean a better signal. The label is followed by the value to one
        /// decimal place. For example, 3 gives the good-signal text followed by "(3.0)", and 7.5
        /// gives the moderate text followed by "(7.5)".
        /// </summary>
        internal static string GetPrecisionString(float precision)
        {
            string accuracyString = "";
            if (precision <= 1)
            {
                accuracyString = Strings.IdealSignal;
            }
            else if (precision <= 2)
            {
                accuracyString = Strings.ExcellentSignal;
            }
            else if (precision <= 5)
            {
                accuracyString = Strings.GoodSignal;
            }
            else if (precision <= 10)
            {
                accuracyString = Strings.ModerateSignal;
            }
            else if (precision <= 20)
            {
                accuracyString = Strings.FairSignal;
            }
            else
            {
                accuracyString = Strings.PoorSignal;
            }

            return string.Format(CultureInfo.InvariantCulture, "{0} ({1:F1})", accuracyString, precision);
        }

        /// <summary>
        /// Extracts the four-part version number from the assembly's full name. If the pattern does
        /// not match, the result is an empty string. If an exception is thrown, the result is "2".
        /// </summary>
        internal static string GetAssemblyVersion()
        {
            try
            {
                string name = Assembly.GetExecutingAssembly().FullName;
                var n = new Regex(@"Version=(?<version>\d+\.\d+\.\d+\.\d+)", RegexOptions.ExplicitCapture);
                Match m = n.Match(name);
                return m.Groups["version"].Value;
            }
            catch (Exception)
            {
                return "2";
            }
        }

        public static bool TrialMode
        {
            get
            {
                return trialMode;
            }
        }

        /// <summary>
        /// IsTrial is called once, when the class's static fields are initialised. The value is
        /// then cached for the life of the process.
        /// </summary>
        private static bool trialMode = new Microsoft.Phone.Marketplace.LicenseInformation().IsTrial();

        internal static string ToDMS(double decimalDegrees)
        {
            // The sign is kept apart so that Floor works on the magnitude. For example, -1.5 gives
            // "-1°30'00.00"".
            bool isNegative = (decimalDegrees < 0);
            decimalDegrees = Math.Abs(decimalDegrees);

            // 34°11ʹ56ʺ = 34.1989 
            int degrees = (int)Math.Floor(decimalDegrees);
            decimalDegrees -= degrees;
            decimalDegrees *= 60;

            int minutes = (int)Math.Floor(decimalDegrees);
            decimalDegrees -= minutes;
            decimalDegrees *= 60;

            double seconds = decimalDegrees;

            // No culture is passed, so the decimal separator in the seconds follows the current
            // culture.
            return string.Format("{0}{1}°{2:00}\'{3:00.00}\"", isNegative ? "-" : "", degrees, minutes, seconds);
        }

        /// <summary>
        /// Expects a course in degrees from 0 to 360. NaN gives "unknown".
        /// </summary>
        internal static string GetCourseString(double course)
        {
            if (double.IsNaN(course))
                return "unknown";

            string[] cardinals = { "N", "NNE", "NE", "ENE", "E", "ESE", "SE", "SSE", "S", "SSW", "SW", "WSW", "W", "WNW", "NW", "NNW" };
            // Sixteen sectors of 22.5° each. For example, 100 gives 4.44, which rounds to 4, "E".
            // Default Math.Round rounds halves to even, so 11.25 gives 0.5, which rounds to 0,
            // "N".
            int wholeStep = (int)Math.Round(16 * course / 360.0);
            // Courses just under 360 round to 16, which wraps to "N". For example, 350 gives
            // 15.56, which rounds to 16.
            if (wholeStep == 16)
                wholeStep = 0;

            return string.Format("{0}° ({1})", Math.Round(course), cardinals[wholeStep]);
        }

        /// <summary>
        /// Maximum texture size for WriteableBitmaps in WriteableBitmapEx
        /// </summary>
        internal static Size GetTextureSize(Size size)
        {
            // An empty size is returned unchanged.
            if (size.IsEmpty)
                return size;

            double texW = size.Width;
            double texH = size.Height;

            // Halves both dimensions together until neither is over 2048, which keeps the aspect
            // ratio. For example, 5000x3000 becomes 2500x1500, then 1250x750.
            for (; texW > 2048 || texH > 2048; texW /= 2, texH /= 2) ;

            return new Size(texW, texH);
        }
    }
}
