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
                    // 1 mile = 1609.344 m = 5280 feet = 63360 inches.
                    metres = value * 1609.344;
                    break;

                case "feet":
                    metres = value / 5280 * 1609.344;
                    break;

                case "inches":
                    metres = value / 5280 / 12 * 1609.344;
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
                    // This is the inverse of the factor above. For example, 1609.344 m gives 1 mile
                    // and 5280 feet.
                    return metres / 1609.344;

                case "feet":
                    return metres / 1609.344 * 5280;

                case "inches":
                    return metres / 1609.344 * 5280 * 12;
            }

            // This is reached for an unknown output unit.
            return 0;
        }
    }
}
