/*
 * Converts positions between geocentric, geographic and Swiss grid coordinates. Geocentric X, Y
 * and Z can be shifted between two frames by a fixed translation. They can be turned into
 * latitude, longitude and ellipsoidal height by iteration on a named ellipsoid, or built back from
 * those in closed form. Geographic coordinates in radians are projected to eastings and northings
 * either with rigorous oblique-sphere formulas on the Bessel ellipsoid or with polynomial series,
 * and grid values are inverted the same two ways. The rigorous forward and inverse methods share
 * projection constants kept in static fields, together with a flag marking them ready.
 */
using System;

namespace dortavel.geodesy.gpsref.global_transformation {
    public class CGlobalTransformation {
        /// <summary>
        /// Translation in metres used by the two frame-shift methods. It is a pure shift with no
        /// rotation or scale, so the methods undo each other up to rounding.
        /// </summary>
        private const Double DELTAX = 674.374;
        private const Double DELTAY = 15.056;
        private const Double DELTAZ = 405.346;

        /// <summary>
        /// The projection methods use E2_BESSEL directly, while CheckEllipsoid callers derive the
        /// squared eccentricity from the two semi-axes.
        /// </summary>
        private const double BIGSEMIAXE_BESSEL = 6377397.155;
        private const double SMALLSEMIAXE_BESSEL = 6356078.96282200;
        private const double E2_BESSEL = 0.006674372230614;

        private const double BIGSEMIAXE_WGS84 = 6378137.0;
        private const double SMALLSEMIAXE_WGS84 = 6356752.31424500;

        private const double BIGSEMIAXE_GRS80 = 6378137.0;
        private const double SMALLSEMIAXE_GRS80 = 6356752.31414000;
        
        private const double EASTFALSINGLV95 = 2600000.0;
        private const double NORTHFALSINGLV95 = 1200000.0;

        private const double EASTFALSINGLV03 = 600000.0;
        private const double NORTHFALSINGLV03 = 200000.0;

        /// <summary>
        /// Arcsecond offsets subtracted before the forward series and added back after the inverse
        /// series.
        /// </summary>
        private const double B0 = 169028.66;
        private const double L0 = 26782.5;


#region "Variables for swissProjection computation"
        /// <summary>
        /// Derived from E2_BESSEL, BIGSEMIAXE_BESSEL and a fixed latitude. GeographicToSwissLV95
        /// writes them on its first call, and SwissLV95ToGeographic writes them on every call.
        /// </summary>
        private static double E;
        private static double R;
        private static double alpha;
        private static double b0;
        private static double K;
        private static double m_East = 0;
        private static double m_North = 0;
        private static double m_Height = 0;
        private static double m_EastCorr = 0;
        private static double m_NorthCorr = 0;
        private static double m_HeightCorr = 0;
        private static bool swissProjInitDone = false;
#endregion

        public CGlobalTransformation() {
        }

        public static void ChtrfTo1903Plus(ref Double X, ref Double Y, ref Double Z) {
            X = X - DELTAX;
            Y = Y - DELTAY;
            Z = Z - DELTAZ;
        }

        public static void Plus1903ToChtrf(ref Double X, ref Double Y, ref Double Z) {
            X = X + DELTAX;
            Y = Y + DELTAY;
            Z = Z + DELTAZ;
        }

        /// <summary>
        /// Iterates tan lat = (Z/p) / (1 - N·c/(p/cos lat)), with p the distance from the Z axis
        /// and N the prime-vertical radius at the previous estimate. It stops when two estimates
        /// differ by at most 1e-11 rad and has no iteration cap. The height is p/cos lat - N.
        /// </summary>
        public static void GeocentricToGeographic_Gruenig(double X, double Y, double Z, string ellipsoid,
            ref double lat, ref double lon, ref double height) {
            double a = 0, b = 0;
            CheckEllipsoid(ellipsoid, ref a, ref b);

            double tg_theta;
            double f, prev_lat, c;

            tg_theta = Z / System.Math.Sqrt(X * X + Y * Y);
            c = (a * a - b * b) / (a * a);
            f = a / System.Math.Sqrt(1 - c * Math.Pow(System.Math.Sin(tg_theta), 2));
            prev_lat = tg_theta;
            lat = System.Math.Atan(tg_theta / (1 - f * c / (System.Math.Sqrt(X * X + Y * Y) / System.Math.Cos(prev_lat))));

            while (System.Math.Abs(prev_lat - lat) > 0.00000000001) {
                prev_lat = lat;
                f = a / System.Math.Sqrt(1 - c * (System.Math.Sin(prev_lat) * System.Math.Sin(prev_lat)));
                lat = System.Math.Atan(tg_theta / (1 - f * c / (System.Math.Sqrt(X * X + Y * Y) / System.Math.Cos(prev_lat))));
            }
            // Atan2 keeps the quadrant, so X <= 0 gives the right longitude too.
            lon = System.Math.Atan2(Y, X);
            height = System.Math.Sqrt(X * X + Y * Y) / System.Math.Cos(lat) - f;
        }


        /// <summary>
        /// Stops when the change is below 1e-11 rad or after 100000 rounds. The height is computed
        /// before each latitude update, so the returned height belongs to the previous estimate,
        /// which differs from lat by less than the tolerance.
        /// </summary>
        public static void GeocentricToGeographic(double X, double Y, double Z, string ellipsoid,
            ref double lat, ref double lon, ref double height) {
            double a = 0, b = 0;
            CheckEllipsoid(ellipsoid, ref a, ref b);

            double prev_lat, c;
            double f = 0;

            lat = System.Math.Atan(Z / System.Math.Sqrt(X * X + Y * Y));
            c = (a * a - b * b) / (a * a);

            for (int i = 0; i < 100000; i++) {
                prev_lat = lat;
                f = a / System.Math.Sqrt(1 - c * System.Math.Pow(System.Math.Sin(lat), 2));
                height = System.Math.Sqrt(X * X + Y * Y) / System.Math.Cos(lat) - f;

                // N + h equals p/cos lat from the line above, so this is the same update written
                // through the height.
                lat = System.Math.Atan((Z / System.Math.Sqrt(X * X + Y * Y)) / (1 - (f * c) / (f + height)));
                if (System.Math.Abs(lat - prev_lat) < 0.00000000001)
                    break;
            }
            lon = System.Math.Atan2(Y, X);
        }

        /// <summary>
        /// Closed-form inverse, with lat and lon in radians. N = a/sqrt(1 - c sin² lat), and Z
        /// scales N by 1 - c.
        /// </summary>
        public static void GeographicToGeocentric(double lat, double lon, double h, string ellipsoid, ref double X, ref double Y, ref double Z) {
            double a = 0;
            double b = 0;
            CheckEllipsoid(ellipsoid, ref a, ref b);

            double c = (a * a - b * b) / (a * a);
            double f = a / System.Math.Sqrt(1 - c * System.Math.Pow(System.Math.Sin(lat), 2));
            X = (f + h) * System.Math.Cos(lat) * System.Math.Cos(lon);
            Y = (f + h) * System.Math.Cos(lat) * System.Math.Sin(lon);
            Z = ((f * (1 - c)) + h) * System.Math.Sin(lat);
        }

        /// <summary>
        /// Matches the name case-insensitively. Every caller ignores the return value, so an
        /// unknown name leaves a and b at 0 and makes c and all outputs NaN. A null name throws
        /// from ToLower.
        /// </summary>
        private static bool CheckEllipsoid(string ellipsoid, ref double a, ref double b) {
            switch (ellipsoid.ToLower()) {
            case "bessel":
                a = BIGSEMIAXE_BESSEL;
                b = SMALLSEMIAXE_BESSEL;
                return true;

            case "wgs84":
                a = BIGSEMIAXE_WGS84;
                b = SMALLSEMIAXE_WGS84;
                return true;

            case "grs80":
                a = BIGSEMIAXE_GRS80;
                b = SMALLSEMIAXE_GRS80;
                return true;

            default:
                return false;
            }
        }

        //Project Geographic Coordination (WGS84) to Swiss Grid LV95 Coordinates
        public static void SwissProjection_Approx_Gruenig(double lat, double lon, ref double east, ref double north) {
            // Converts radians to arcseconds relative to B0 and L0, and the series then yield
            // metres. Example: a lat and lon exactly equal to B0 and L0 arcseconds give phi =
            // lambda = 0 and the result 2600000, 1200000.
            double phi = lat * 180 / Math.PI * 3600 - B0;
            double lambda = lon * 180 / Math.PI * 3600 - L0;

            east = EASTFALSINGLV95 +
                    21.1428534 * lambda -
                    0.0001093961 * lambda * phi -
                    4.4233E-11 * lambda * lambda * lambda -
                    2.66E-12 * lambda * phi * phi -
                    8.54E-16 * lambda * phi * phi * phi +
                    4.292E-16 * lambda * lambda * lambda * phi -
                    3E-21 * lambda * lambda * lambda * phi * phi +
                    2E-22 * lambda * lambda * lambda * lambda * lambda;

            north = NORTHFALSINGLV95 +
                30.8770746 * phi +
                3.74541E-5 * lambda * lambda -
                1.93793E-10 * lambda * lambda * phi +
                7.503E-7 * phi * phi +
                1.2043E-10 * phi * phi * phi +
                4.34E-16 * lambda * lambda * phi * phi -
                3.76E-21 * lambda * lambda * phi * phi * phi -
                7.35E-17 * lambda * lambda * lambda * lambda +
                1.44E-21 * lambda * lambda * lambda * lambda * phi;
        }

        /// <summary>
        /// Maps Bessel latitude and longitude conformally onto a sphere of radius R, rotates the
        /// sphere by b0 into an oblique system, and applies Mercator formulas there. The constants
        /// depend only on fixed values, so they are computed once and kept in the static fields.
        /// </summary>
        public static void GeographicToSwissLV95(double lat, double lon, ref double east, ref double north) {
            if (!swissProjInitDone) {
                double b0_Q = 0.8194740686761219;

                E = System.Math.Sqrt(E2_BESSEL);
                R = BIGSEMIAXE_BESSEL * System.Math.Sqrt(1 - E2_BESSEL) /
                    (1 - E2_BESSEL * System.Math.Pow(System.Math.Sin(b0_Q), 2));
                alpha = System.Math.Sqrt(1 + System.Math.Pow(System.Math.Cos(b0_Q), 4) * E2_BESSEL /
                        (1 - E2_BESSEL));
                b0 = System.Math.Asin(System.Math.Sin(b0_Q) / alpha);
                K = System.Math.Log(System.Math.Tan(Math.PI / 4 + b0 / 2)) -
                    alpha * System.Math.Log(System.Math.Tan(Math.PI / 4 + b0_Q / 2)) +
                    System.Math.Log((1 + E * System.Math.Sin(b0_Q)) / (1 - E * System.Math.Sin(b0_Q))) *
                    alpha * E / 2;
                swissProjInitDone = true;
            }

            // alpha times the ellipsoid's isometric latitude plus K, where the E/2 log term is the
            // eccentricity correction.
            double lat2 = alpha * System.Math.Log(System.Math.Tan(Math.PI / 4 + lat / 2)) -
                    alpha * E / 2 * System.Math.Log((1 + E * System.Math.Sin(lat)) / (1 - E * System.Math.Sin(lat))) +
                    K;
            // latSphere is the latitude on the sphere, and lat2 above holds its Mercator-style
            // value.
            double latSphere = 2 * (System.Math.Atan(System.Math.Pow(Math.E, lat2)) - (Math.PI / 4));
            // Longitude difference from a fixed meridian, in radians, scaled by alpha for the
            // sphere.
            double lon3 = alpha * (lon - (7.439583333333 / 180 * Math.PI));
            double lonBar = System.Math.Atan(System.Math.Sin(lon3) /
                    (System.Math.Sin(b0) * System.Math.Tan(latSphere) + System.Math.Cos(b0) * System.Math.Cos(lon3)));
            double latBar = System.Math.Asin(System.Math.Cos(b0) * System.Math.Sin(latSphere) -
                    System.Math.Sin(b0) * System.Math.Cos(latSphere) * System.Math.Cos(lon3));

            // East is the arc length along the oblique equator, and north is R times the isometric
            // latitude there; each gets the LV95 offset added.
            east = R * lonBar + EASTFALSINGLV95;
            north = R / 2 * System.Math.Log((1 + System.Math.Sin(latBar)) / (1 - System.Math.Sin(latBar))) + NORTHFALSINGLV95;
        }

        /// <summary>
        /// Inverts GeographicToSwissLV95. It recomputes the constants on every call and sets the
        /// ready flag, so a later forward call reuses these values.
        /// </summary>
        public static void SwissLV95ToGeographic(double east, double north, ref double lat, ref double lon) {
            double b0_Q = 0.8194740686761219;

            E = System.Math.Sqrt(E2_BESSEL);
            R = BIGSEMIAXE_BESSEL * System.Math.Sqrt(1 - E2_BESSEL) /
                (1 - E2_BESSEL * System.Math.Pow(System.Math.Sin(b0_Q), 2));
            alpha = System.Math.Sqrt(1 + System.Math.Pow(System.Math.Cos(b0_Q), 4) * E2_BESSEL / (1 - E2_BESSEL));
            b0 = System.Math.Asin(System.Math.Sin(b0_Q) / alpha);
            K = System.Math.Log(System.Math.Tan(Math.PI / 4 + b0 / 2)) -
                alpha * System.Math.Log(System.Math.Tan(Math.PI / 4 + b0_Q / 2)) +
                System.Math.Log((1 + E * System.Math.Sin(b0_Q)) / (1 - E * System.Math.Sin(b0_Q))) *
                alpha * E / 2;
            swissProjInitDone = true;

            double x = east - EASTFALSINGLV95;
            double y = north - NORTHFALSINGLV95;

            // Undoes the Mercator step: lonBar comes from the arc length, and latBar from the
            // inverse of the isometric latitude.
            double lonBar = x / R;
            double latBar = 2 * (System.Math.Atan(Math.Pow(Math.E, y / R)) - Math.PI / 4);

            // Rotates back by b0. In the next step, lon2 divided by alpha restores the longitude
            // difference on the ellipsoid.
            double lat2 = System.Math.Asin(System.Math.Cos(b0) * System.Math.Sin(latBar) +
                                    System.Math.Sin(b0) * System.Math.Cos(latBar) * System.Math.Cos(lonBar));
            double lon2 = System.Math.Atan(System.Math.Sin(lonBar) /
                            (System.Math.Cos(b0) * System.Math.Cos(lonBar) -
                             System.Math.Sin(b0) * System.Math.Tan(latBar)));

            lon = 7.439583333333 / 180 * Math.PI + lon2 / alpha;
            double latTmp = 0, latTmp2 = lat2;
            // Fixed-point iteration for the ellipsoidal latitude, with at most 100000 rounds and a
            // stop when the change falls below 1e-13 rad. E·log tan(π/4 + asin(E sin φ)/2) equals
            // the forward E/2·log((1+E sin φ)/(1-E sin φ)) term, evaluated at the current
            // estimate.
            for (int i = 0; i < 100000; i++) {
                latTmp = latTmp2;
                double x1 = (System.Math.Log(System.Math.Tan((Math.PI / 4) + lat2 / 2)) - K) / alpha +
                            E * System.Math.Log(System.Math.Tan((Math.PI / 4) + Math.Asin(E * System.Math.Sin(latTmp2)) / 2));
                latTmp2 = 2 * System.Math.Atan(Math.Pow(Math.E, x1)) - (Math.PI / 2);
                if (System.Math.Abs(latTmp2 - latTmp) < 0.0000000000001)
                    break;
            }
            lat = latTmp2;
        }

        /// <summary>
        /// Removes the LV95 offsets, evaluates the series in arcseconds, then adds B0 and L0 and
        /// converts to radians. Example: east 2600000 and north 1200000 give x = y = 0, so lat is
        /// B0 arcseconds in radians.
        /// </summary>
        public static void InverseSwissProjectionLV95_Approx_Gruenig(double east, double north,
                ref double lat, ref double lon) {
            double x = east - EASTFALSINGLV95;
            double y = north - NORTHFALSINGLV95;
            double phi = (0.0323864878 * y - 2.713538E-9 * x * x - 4.5044E-16 * x * x * y - 2.5487E-11 * y * y -
                    1.3246E-16 * y * y * y - 7.55E-23 * x * x * y * y + 2.4428E-23 * x * x * x * x +
                    1.32E-29 * x * x * x * x * y - 2E-29 * x * x * y * y * y);

            double lambda = (0.047297306 * x + 7.925715E-9 * x * y - 4.4271E-16 * x * x * x + 1.3281E-15 * x * y * y +
                    2.55E-22 * x * y * y * y - 2.55E-22 * x * x * x * y + 5E-29 * x * y * y * y * y -
                    9.63E-29 * x * x * x * y * y + 9.63E-30 * x * x * x * x * x);

            lat = (phi + B0) / 3600 * Math.PI / 180;  // B (Breite) (lat of CH1903)
            lon = (lambda + L0) / 3600 * Math.PI / 180; // L (Laenge) (lon of CH1903)
        }

        /// <summary>
        /// Uses the same series with the LV03 offsets. So 600000 + d, 200000 + e here and 2600000 +
        /// d, 1200000 + e in the LV95 method give the same lat and lon.
        /// </summary>
        public static void InverseSwissProjectionLV03_Approx_Gruenig(double east, double north,
                ref double lat, ref double lon) {
            double x = east - EASTFALSINGLV03;
            double y = north - NORTHFALSINGLV03;
            double phi = (0.0323864878 * y - 2.713538E-9 * x * x - 4.5044E-16 * x * x * y - 2.5487E-11 * y * y -
                    1.3246E-16 * y * y * y - 7.55E-23 * x * x * y * y + 2.4428E-23 * x * x * x * x +
                    1.32E-29 * x * x * x * x * y - 2E-29 * x * x * y * y * y);

            double lambda = (0.047297306 * x + 7.925715E-9 * x * y - 4.4271E-16 * x * x * x + 1.3281E-15 * x * y * y +
                    2.55E-22 * x * y * y * y - 2.55E-22 * x * x * x * y + 5E-29 * x * y * y * y * y -
                    9.63E-29 * x * x * x * y * y + 9.63E-30 * x * x * x * x * x);

            lat = (phi + B0) / 3600 * Math.PI / 180;  // B (Breite) (lat of CH1903)
            lon = (lambda + L0) / 3600 * Math.PI / 180; // L (Laenge) (lon of CH1903)
        }

        public static Double GetEastCoordinate() {
            return m_East;
        }
        public static Double GetNorthCoordinate() {
            return m_North;
        }
        public static Double GetHeight() {
            return m_Height;
        }
        public static Double GetCorrectedEastCoordinate() {
            return m_EastCorr;
        }
        public static Double GetCorrectedNorthCoordinate() {
            return m_NorthCorr;
        }
        public static Double GetCorrectedHeight() {
            return m_HeightCorr;
        }
    }
}
