using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Diagnostics.CodeAnalysis;

namespace MapSnapGPS2
{
    /// <summary>
    /// Converts between distances given by unit name.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors")]
    public static class DistanceConverter
    {
        /// <summary>
        /// Converts the distance from the in units to the out units.
        /// </summary>
        /// <param name="value">The current value</param>
        /// <param name="inUnits">The units of the value, e.g. feet</param>
        /// <param name="outUnits">The units to return it in, e.g. miles</param>
        public static double ConvertDistance(double value, string inUnits, string outUnits)
        {
            // Make them the same, so switching units does not 'fix' the distance displayed
            if (inUnits == outUnits)
            {
                return value;
            }

            double metres;
            switch (inUnits)
            {
                case "metres":
                    metres = value;
                    break;

                case "kilometres":
                    metres = value * 1000;
                    break;

                case "miles":
                    // This uses 1 mile = 8/5 km = 1600 m, not 1609.344 m, so 1 mile gives 1600 and
                    // 1 foot gives about 0.303 m.
                    metres = value * 8.0 / 5 * 1000;
                    break;

                case "feet":
                    metres = value / 5280 * 8.0 / 5 * 1000;
                    break;

                case "inches":
                    metres = value / 5280 / 12 * 8.0 / 5 * 1000;
                    break;

                // An unknown input unit gives 0 metres, so the result is 0 whatever the output
                // unit.
                default:
                    metres = 0;
                    break;
            }

            switch (outUnits)
            {
                case "metres":
                    return metres;

                case "kilometres":
                    return metres / 1000;

                case "miles":
                    // This is the inverse of the factor above. For example, 1600 m gives 1 mile
                    // and 5280 feet.
                    return metres / 1000 * 5 / 8;

                case "feet":
                    return metres / 1000 * 5 / 8 * 5280;

                case "inches":
                    return metres / 1000 * 5 / 8 * 5280 * 12;
            }

            // This is reached for an unknown output unit.
            return 0;
        }
    }
}
