/*
 * Converts coordinates between the LV95 plane with Bessel ellipsoidal height and global forms:
 * geocentric X/Y/Z, or longitude/latitude in degrees or gon on GRS80 or WGS84. ComputeGPSref picks
 * the direction from the sign of flag and the input form from its value. It chains
 * CGlobalTransformation steps through geocentric coordinates, with ChtrfTo1903Plus or
 * Plus1903ToChtrf in the middle, and writes the results back into the ref arguments. Helper
 * routines convert between packed, sexagesimal and decimal angles and between radians, degrees and
 * gon. CheckLV95 hands a range test and an in-place computation to CFineltra.
 */
namespace dortavel.geodesy.gpsref
{

	/// <summary>
	/// Every member is static, and the constructor does nothing, so callers use the class through
	/// its name.
	/// </summary>
	public class CGPSref
	{
		public CGPSref()
		{
		}

		/// <summary>
		/// Shared static record of the last ComputeGPSref call. It is 1 after any positive flag and
		/// 0 after a nonpositive flag whose input passed the LV95 range test. It is -1 after
		/// rejected input and before any call.
		/// </summary>
		public static int lastInputFrame = -1;


		/// <summary>
		/// Positive flags convert toward LV95 and negative flags convert from LV95; east, north and
		/// height are overwritten in place. Returns -1 only when a nonpositive flag meets input
		/// outside IsLV95, and then the arguments are untouched. Otherwise it returns 0, including
		/// for flags that match no case, which leave the arguments unchanged. Positive flags run
		/// without any range test.
		/// </summary>
		public static int ComputeGPSref(ref double east, ref double north, ref double height, int flag)
		{
			double x = 0;
			double y = 0;
			double z = 0;
			double lon = 0;
			double lat = 0;
			double hellp = 0;

			if ((flag > 0)) {
				lastInputFrame = 1;
				switch (flag) {
					case 1:
						x = east;
						y = north;
						z = height;
						// Geocentric input goes straight into the datum step on X/Y/Z. Bessel
						// latitude/longitude are then projected to LV95, and the Bessel
						// ellipsoidal height goes out through height.
						global_transformation.CGlobalTransformation.ChtrfTo1903Plus(ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.GeocentricToGeographic(x, y, z, "bessel", ref lat, ref lon, ref hellp);
						global_transformation.CGlobalTransformation.GeographicToSwissLV95(lat, lon, ref x, ref y);
						east = x;
						north = y;
						height = hellp;
						break;
					case 2:
					case 3:
					case 4:
						// For longitude/latitude input, east carries longitude and north carries
						// latitude.
						lon = DegToRadAngle(east);
						lat = DegToRadAngle(north);
						hellp = height;
						// Radians plus GRS80 height are first turned into geocentric coordinates,
						// so the same shift-and-project chain as case 1 can follow.
						global_transformation.CGlobalTransformation.GeographicToGeocentric(lat, lon, hellp, "grs80", ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.ChtrfTo1903Plus(ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.GeocentricToGeographic(x, y, z, "bessel", ref lat, ref lon, ref hellp);
						global_transformation.CGlobalTransformation.GeographicToSwissLV95(lat, lon, ref x, ref y);
						east = x;
						north = y;
						height = hellp;
						break;
					// Same chain as cases 2 to 4, but height is never assigned, so the caller
					// keeps the height it passed in.
					case 40:
						lon = DegToRadAngle(east);
						lat = DegToRadAngle(north);
						hellp = height;
						global_transformation.CGlobalTransformation.GeographicToGeocentric(lat, lon, hellp, "grs80", ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.ChtrfTo1903Plus(ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.GeocentricToGeographic(x, y, z, "bessel", ref lat, ref lon, ref hellp);
						global_transformation.CGlobalTransformation.GeographicToSwissLV95(lat, lon, ref x, ref y);
						east = x;
						north = y;
						break;
					case 5:
						// Gon input, where 100 gon becomes π/2 radians; otherwise identical to
						// cases 2 to 4.
						lon = GonToRadAngle(east);
						lat = GonToRadAngle(north);
						hellp = height;
						global_transformation.CGlobalTransformation.GeographicToGeocentric(lat, lon, hellp, "grs80", ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.ChtrfTo1903Plus(ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.GeocentricToGeographic(x, y, z, "bessel", ref lat, ref lon, ref hellp);
						global_transformation.CGlobalTransformation.GeographicToSwissLV95(lat, lon, ref x, ref y);
						east = x;
						north = y;
						height = hellp;
						break;
					case 11:
						x = east;
						y = north;
						z = height;
						global_transformation.CGlobalTransformation.ChtrfTo1903Plus(ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.GeocentricToGeographic(x, y, z, "bessel", ref lat, ref lon, ref hellp);
						global_transformation.CGlobalTransformation.GeographicToSwissLV95(lat, lon, ref x, ref y);
						east = x;
						north = y;
						height = hellp;
						break;
					// Flags 6 to 9 do no conversion, so the values come back unchanged and the
					// result is 0.
					case 6:
					case 7:
					case 8:
					case 9:
						break;
					case 10:
					case 12:
					case 13:
					case 14:
						lon = DegToRadAngle(east);
						lat = DegToRadAngle(north);
						hellp = height;
						// Only the ellipsoid name differs from cases 2 to 4: the input height is
						// read as a WGS84 ellipsoidal height.
						global_transformation.CGlobalTransformation.GeographicToGeocentric(lat, lon, hellp, "wgs84", ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.ChtrfTo1903Plus(ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.GeocentricToGeographic(x, y, z, "bessel", ref lat, ref lon, ref hellp);
						global_transformation.CGlobalTransformation.GeographicToSwissLV95(lat, lon, ref x, ref y);
						east = x;
						north = y;
						height = hellp;
						break;
					case 15:
						lon = GonToRadAngle(east);
						lat = GonToRadAngle(north);
						hellp = height;
						global_transformation.CGlobalTransformation.GeographicToGeocentric(lat, lon, hellp, "wgs84", ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.ChtrfTo1903Plus(ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.GeocentricToGeographic(x, y, z, "bessel", ref lat, ref lon, ref hellp);
						global_transformation.CGlobalTransformation.GeographicToSwissLV95(lat, lon, ref x, ref y);
						east = x;
						north = y;
						height = hellp;
						break;
				}
			} else {
				// The range test runs before the switch, so flag 0 also needs input in the LV95
				// range. It then matches no case and returns 0 with the values unchanged.
				if (IsLV95(east, north)) {
					lastInputFrame = 0;
				} else {
					lastInputFrame = -1; // unknown kind of input
					return -1;
				}
				switch (flag) {
					case -1:
						x = east;
						y = north;
						hellp = height;
						global_transformation.CGlobalTransformation.SwissLV95ToGeographic(x, y, ref lat, ref lon);
						// The input height is treated as a Bessel ellipsoidal height, because the
						// geocentric step uses the Bessel ellipsoid.
						global_transformation.CGlobalTransformation.GeographicToGeocentric(lat, lon, hellp, "bessel", ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.Plus1903ToChtrf(ref x, ref y, ref z);
						east = x;
						north = y;
						// Flags -1 and -11 return geocentric coordinates, so height carries Z
						// rather than a height.
						height = z;
						break;
					case -2:
					case -3:
					case -4:
						x = east;
						y = north;
						hellp = height;
						global_transformation.CGlobalTransformation.SwissLV95ToGeographic(x, y, ref lat, ref lon);
						global_transformation.CGlobalTransformation.GeographicToGeocentric(lat, lon, hellp, "bessel", ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.Plus1903ToChtrf(ref x, ref y, ref z);
						// Goes back from geocentric to GRS80 latitude/longitude in radians, which
						// are converted to degrees just after.
						global_transformation.CGlobalTransformation.GeocentricToGeographic(x, y, z, "grs80", ref lat, ref lon, ref hellp);
						lon = RadToDegAngle(lon);
						lat = RadToDegAngle(lat);
						// Output repeats the inbound order: longitude in east, latitude in north.
						east = lon;
						north = lat;
						height = hellp;
						break;
					case -40:
						x = east;
						y = north;
						hellp = height;
						global_transformation.CGlobalTransformation.SwissLV95ToGeographic(x, y, ref lat, ref lon);
						global_transformation.CGlobalTransformation.GeographicToGeocentric(lat, lon, hellp, "bessel", ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.Plus1903ToChtrf(ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.GeocentricToGeographic(x, y, z, "grs80", ref lat, ref lon, ref hellp);
						lon = RadToDegAngle(lon);
						lat = RadToDegAngle(lat);
						// Like -2 to -4, but height stays as passed in.
						east = lon;
						north = lat;
						break;
					case -5:
						x = east;
						y = north;
						hellp = height;
						global_transformation.CGlobalTransformation.SwissLV95ToGeographic(x, y, ref lat, ref lon);
						global_transformation.CGlobalTransformation.GeographicToGeocentric(lat, lon, hellp, "bessel", ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.Plus1903ToChtrf(ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.GeocentricToGeographic(x, y, z, "grs80", ref lat, ref lon, ref hellp);
						// Gon output, where π/2 radians gives 100.
						lon = RadToGonAngle(lon);
						lat = RadToGonAngle(lat);
						east = lon;
						north = lat;
						height = hellp;
						break;
					case -11:
						x = east;
						y = north;
						hellp = height;
						global_transformation.CGlobalTransformation.SwissLV95ToGeographic(x, y, ref lat, ref lon);
						global_transformation.CGlobalTransformation.GeographicToGeocentric(lat, lon, hellp, "bessel", ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.Plus1903ToChtrf(ref x, ref y, ref z);
						east = x;
						north = y;
						height = z;
						break;
					case -6:
					case -7:
					case -8:
					case -9:
						break;
					case -10:
					case -12:
					case -13:
					case -14:
						x = east;
						y = north;
						hellp = height;
						global_transformation.CGlobalTransformation.SwissLV95ToGeographic(x, y, ref lat, ref lon);
						global_transformation.CGlobalTransformation.GeographicToGeocentric(lat, lon, hellp, "bessel", ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.Plus1903ToChtrf(ref x, ref y, ref z);
						// WGS84 counterpart of cases -2 to -4, with degree output.
						global_transformation.CGlobalTransformation.GeocentricToGeographic(x, y, z, "wgs84", ref lat, ref lon, ref hellp);
						lon = RadToDegAngle(lon);
						lat = RadToDegAngle(lat);
						east = lon;
						north = lat;
						height = hellp;
						break;
					case -15:
						x = east;
						y = north;
						hellp = height;
						global_transformation.CGlobalTransformation.SwissLV95ToGeographic(x, y, ref lat, ref lon);
						global_transformation.CGlobalTransformation.GeographicToGeocentric(lat, lon, hellp, "bessel", ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.Plus1903ToChtrf(ref x, ref y, ref z);
						global_transformation.CGlobalTransformation.GeocentricToGeographic(x, y, z, "wgs84", ref lat, ref lon, ref hellp);
						lon = RadToGonAngle(lon);
						lat = RadToGonAngle(lat);
						east = lon;
						north = lat;
						height = hellp;
						break;
				}
			}
			return 0;
		}

		//--- Check for correct Y-X format ---
		private static bool IsLV95(double east, double nord)
		{
			// The ranges are half-open. East 2600000 with north 1200000 passes; east 3000000
			// fails, and so do smaller values such as 600000/200000.
			if ((east >= 2000000) && (east < 3000000) && (nord >= 1000000) && (nord < 2000000)) {
				return true;
			} else {
				return false;
			}
		}

		public static void SexToDecAngle(double deg, double min, double sec, ref double dec)
		{
			// Example: 46, 30, 36 gives 36/60 = 0.6, then 30.6/60 = 0.51, so 46.51. Minutes and
			// seconds are added as given, so -46, 30, 0 gives -45.5.
			dec = deg + (sec / 60 + min) / 60;
		}

		/// <summary>
		/// Packed angles: "EL" reads dd.mmss, "EM" reads dd.mmmm (decimal minutes). Any other
		/// format gives dec = 0. The sign is taken off first and put back on the result.
		/// </summary>
		public static void SexToDecAngle(double dms, string format, ref double dec)
		{
			double deg = 0;
			double min = 0;
			double sec = 0;
			// Math.Sign returns 0 for zero input, so dec is 0 in that case whatever the format.
			int tmpSgn = System.Math.Sign(dms);
			dms = System.Math.Abs(dms);

			if ((format == "EL")) {
				deg = System.Math.Floor(dms);
				// Example "EL": 46.3036 gives deg 46, min 30, sec ≈ 36, so dec ≈ 46.51. The minutes
				// are rounded before Floor so that a float residue (46.30 - 46 = 0.2999…) does not
				// drop them by one.
				min = System.Math.Floor(System.Math.Round((dms - deg) * 100, 6));
				sec = ((dms - deg) * 100 - min) * 100;
			} else if ((format == "EM")) {
				deg = System.Math.Floor(dms);
				// Example "EM": 46.306 gives deg 46 and min ≈ 30.6, so dec ≈ 46.51.
				min = (dms - deg) * 100;
				sec = 0;
			}
			dec = tmpSgn * (deg + min / 60 + sec / 3600);
		}

		public static void DecToSexAngle(double dec, ref double deg, ref double min, ref double sec)
		{
			int tmpSgn;
			tmpSgn = System.Math.Sign(dec);
			dec = System.Math.Abs(dec);
			// Worked example: 46.51 gives deg 46, min Floor(30.6) = 30 and sec ≈ 36. Only deg gets
			// the sign back; min and sec stay nonnegative.
			deg = (int)System.Math.Floor(dec);
			min = (int)System.Math.Floor((dec - deg) * 60);
			sec = ((dec - deg) * 60 - min) * 60;
			deg = deg * tmpSgn;
		}

		public static void DecToSexAngle(double dec, ref double deg, ref double min)
		{
			// The int cast truncates toward zero, so the sign carries into both parts: -46.5 gives
			// deg -46 and min -30.
			deg = (int)dec;
			min = (dec - deg) * 60;
		}

		public static void DecToSexAngle(double dec, string format, ref double dms)
		{
			int deg = 0;
			int min = 0;
			double sec = 0;
			int tmpSgn;

			tmpSgn = System.Math.Sign(dec);
			dec = System.Math.Abs(dec);
			// Inverse of the packed form: 46.51 with "EL" gives 46.3036. The sign applies to the
			// whole packed value, and the minutes are rounded before Floor as in SexToDecAngle.
			if ((format == "EL")) {
				deg = (int)System.Math.Floor(dec);
				min = (int)System.Math.Floor(System.Math.Round((dec - deg) * 60, 6));
				sec = ((dec - deg) * 60 - min) * 60;
				// Dividing by 100.0 rather than 100 keeps the int minutes from being truncated to
				// 0 by integer division.
				dms = tmpSgn * (deg + min / 100.0 + sec / 10000.0);
			} else if ((format == "EM")) {
				deg = (int)System.Math.Floor(dec);
				double min_DblPrec = (dec - deg) * 60;
				// The decimal minutes go after the point unrounded, so 46.51 gives 46 + 30.6/100 =
				// 46.306. For any format other than EL or EM, dms is never assigned and keeps the
				// caller's value.
				dms = tmpSgn * (deg + min_DblPrec / 100.0);
			}
		}

		//---------------------------------------------------------------------------
		//--- Konvertierung Bogenmass <--> Altgrad
		private static double RadToDegAngle(double rad)
		{
			// Half a turn is π radians, 180 degrees or 200 gon; this converter and the three below
			// scale by that ratio.
			return rad * 180.0 / System.Math.PI;
		}

		//---------------------------------------------------------------------------
		//--- Konvertierung Altgrad <--> Bogenmass
		private static double DegToRadAngle(double deg)
		{
			return deg * System.Math.PI / 180.0;
		}

		//---------------------------------------------------------------------------
		//--- Konvertierung Bogenmass <--> Neugrad
		private static double RadToGonAngle(double rad)
		{
			return rad * 200.0 / System.Math.PI;
		}

		//---------------------------------------------------------------------------
		//--- Konvertierung Neugrad <--> Bogenmass
		private static double GonToRadAngle(double gon)
		{
			return gon * System.Math.PI / 200.0;
		}

		/// <summary>
		/// Always returns false and leaves X and Y untouched.
		/// </summary>
		private static bool CheckBorder(ref double X, ref double Y)
		{
			return false;
		}

		public static bool CheckLV95(ref double east, ref double north)
		{
			// Only when CFineltra accepts the point are east and north handed to ComputeFineltra
			// with flag 1, which may rewrite them in place. Otherwise they stay as passed and
			// false is returned.
			if (fineltra.CFineltra.CheckBorderLV95(east, north)) {
				fineltra.CFineltra.ComputeFineltra(ref east, ref north, 1);
				return true;
			} else {
				return false;
			}
		}

	}

}
