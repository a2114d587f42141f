/*
 * Extension methods that test single bits of a MapMode cast to short: 1 locked, 2 map, 4 north, 8
 * dynamic orientation.
 */
namespace MapSnapGPS2
{
	public static class EnumExtensions
	{
		public static bool IsLocked(this MapMode mode)
		{
			return ((short)mode & 1) == 1;
		}

		public static bool IsMapOrientation(this MapMode mode)
		{
			return ((short)mode & 2) == 2;
		}

		public static bool IsNorthOrientation(this MapMode mode)
		{
			return ((short)mode & 4) == 4;
		}

		public static bool IsDynamicOrientation(this MapMode mode)
		{
			return ((short)mode & 8) == 8;
		}
	}
}
