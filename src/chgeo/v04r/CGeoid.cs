/*
 * Applies a geoid correction from a gridded height model to a height at a position in the Swiss
 * grid. The first successful call loads the grid file into static fields that every caller then
 * shares. The file's header fixes the bounds and size used by all later steps. Each call runs the
 * position through CheckBorder to accept, shift or convert it, then GridPos to get fractional grid
 * indices and BiQuadratic to interpolate a value. The value is then added to or subtracted from
 * the height. Status codes come back instead of exceptions: 1 on success, -1 outside the grid or
 * on an error, and -2 or -3 when loading fails.
 */
using System;

namespace dortavel.geodesy.chgeo.v04r {
    public class CGeoid {
        private const int ERRORCODE = 999999;

        /// <summary>
        /// Filled in field order from the start of the grid file: six doubles, two 32-bit ints and
        /// one byte, so 57 bytes come before the samples. The Y bounds are compared with eastings
        /// and the X bounds with northings.
        /// </summary>
        private struct Header {
            public double MINY;
            public double MAXY;
            public double MINX;
            public double MAXX;
            public double MESY;
            public double MESX;
            public int DIMY;
            public int DIMX;
            public byte UNIT;
        }

        private static Header m_Header;

        /// <summary>
        /// Set only after ReadData returns 1, so a failed load is retried on the next call.
        /// </summary>
        private static bool m_FileAlreadyRead = false;
        /// <summary>
        /// Indexed [x, y], with x along the northing axis and y along the easting axis, matching
        /// the order GridPos and BiQuadratic use.
        /// </summary>
        private static float[,] m_Geoid;

        public CGeoid() {
        }


        /// <summary>
        /// Calculates the height correction CHGeo2004
        /// </summary>
        /// <param name="height">Height value in meter</param>
        /// <param name="east">Easting value in Swiss coordinate system CH1903+
        /// or LV95 (2 ≤ E ≤ 3 millions )</param>
        /// <param name="north">Northing value in Swiss coordinate system CH1903+
        /// or LV95 (1 ≤ N ≤ 2 millions )</param>
        /// <param name="flag">Can have one of the three following values:
        /// ht = 1, undulation geoïde = -1, undefined = 2</param>
        public int computeGeoid(ref double height, double east, double north, int flag) {
            // Passes true for throughCOM, so a first load made from here skips the embedded
            // resource and reads the data folder. Whichever overload loads first decides the
            // source, and later calls reuse the cached grid.
            double dummy=0;
            return ComputeGeoid(ref height, east, north, flag, out dummy, true);
        }

        public static int ComputeGeoid(ref double height, double east, double north, int flag) {
            double dummy=0;
            return ComputeGeoid(ref height, east, north, flag, out dummy, false);
        }

        public static int ComputeGeoid(ref double height, double east, double north,
                                       int flag, out double quote) {
            return ComputeGeoid(ref height, east, north, flag, out quote, false);
        }

        /// <summary>
        /// With flag 1 the value is subtracted, with 2 height is left unchanged, and with any other
        /// value it is added. Example: height 500 and p 49.2 give 450.8 with flag 1 and 549.2 with
        /// flag -1. On success quote gets p either way.
        /// </summary>
        public static int ComputeGeoid(ref double height, double east, double north,
                                       int flag, out double quote, bool throughCOM) {
            double  Y = 0, X = 0;
            quote = 0;
            int sign, result;

            if (!m_FileAlreadyRead) {
                result = ReadData(ref m_Geoid, "CHGEO04.grd", throughCOM);
                if (result == -2) // problème de lecture du fichier data
                    return -2;
                if (result == -3) // problème de lecture du fichier data
                    return -3;
                m_FileAlreadyRead = true;
            }

            // east and north are this method's own copies, so any shift or conversion made by
            // CheckBorder never reaches the caller's variables.
            if (CheckBorder(ref east, ref north)) {
                try {
                    GridPos(east, north, ref Y, ref X);
                    double p = BiQuadratic(m_Geoid, Y, X);
                    quote = p;


                    if (flag == 1)
                        sign = -1;
                    else
                        sign = 1;
                    if (flag != 2)
                        height = height + sign * p;
                    return 1;
                } catch (Exception) {
                    return -1;
                }
            } else {
                return -1;
            }
        }

        private static System.IO.Stream getEmbeddedResource(string filename) {
            return dortavel.geodesy.resources.binaries.getEmbeddedResource(filename);
        }

        /// <summary>
        /// Reads the header and then DIMX*DIMY floats with BinaryReader, which decodes
        /// little-endian. Returns 1 on success, -2 for FileNotFoundException and -3 for anything
        /// else. The -3 cases include a truncated file, a missing directory, or an unset
        /// ProgramFiles variable, which leaves dir null.
        /// </summary>
        private static int ReadData(ref float[,] data, string filename, bool throughCOM) {
            System.IO.Stream  iStreamBinFile = null;
            System.IO.BinaryReader reader = null;

            try {
                if (throughCOM) {
                    // Uses reframeLib.datasetsDir when it is set. Otherwise it builds a fixed
                    // subfolder under ProgramFiles, adding a separator only when the variable
                    // lacks one.
                    string dir = reframe.reframeLib.datasetsDir;
                    if (dir == null) {
                        dir = System.Environment.GetEnvironmentVariable("ProgramFiles");
                        if (!dir.EndsWith("" + System.IO.Path.DirectorySeparatorChar))
                            dir = dir + System.IO.Path.DirectorySeparatorChar;
                        dir = dir + "dortavel\\GeoSoftware\\Data\\";
                    }
                    string pathToFile = dir + filename;
                    iStreamBinFile = new System.IO.FileStream(pathToFile, System.IO.FileMode.Open,
                                                        System.IO.FileAccess.Read,
                                                        System.IO.FileShare.Read);
                } else {
                    try {
                        iStreamBinFile = getEmbeddedResource(filename);
                    } catch {}
                    if (iStreamBinFile == null) {
                        string dir = reframe.reframeLib.datasetsDir;
                        if (dir == null) {
                            dir = System.Environment.GetEnvironmentVariable("ProgramFiles");
                            if (!dir.EndsWith("" + System.IO.Path.DirectorySeparatorChar))
                                dir = dir + System.IO.Path.DirectorySeparatorChar;
                            dir = dir + "dortavel\\GeoSoftware\\Data\\";
                        }
                        string pathToFile = dir + filename;
                        iStreamBinFile = new System.IO.FileStream(pathToFile, System.IO.FileMode.Open,
                                                                  System.IO.FileAccess.Read,
                                                                  System.IO.FileShare.Read);
                    }
                }
                reader = new System.IO.BinaryReader(iStreamBinFile, System.Text.Encoding.ASCII);

                // m_Header is overwritten as each field is read, so a failed load can leave it
                // partly updated while m_FileAlreadyRead stays false.
                m_Header.MINY = reader.ReadDouble();
                m_Header.MAXY = reader.ReadDouble();
                m_Header.MINX = reader.ReadDouble();
                m_Header.MAXX = reader.ReadDouble();
                m_Header.MESY = reader.ReadDouble();
                m_Header.MESX = reader.ReadDouble();
                m_Header.DIMY = reader.ReadInt32();
                m_Header.DIMX = reader.ReadInt32();
                m_Header.UNIT = reader.ReadByte();

                // Samples are stored row by row with x varying fastest. Example: with DIMX 3 and
                // DIMY 2 the read order is [0,0],[1,0],[2,0],[0,1],[1,1],[2,1].
                data = new float[m_Header.DIMX, m_Header.DIMY];
                for (int y = 0; y < m_Header.DIMY; ++y) {
                    for (int x = 0; x < m_Header.DIMX; ++x) {
                        data[x, y] = reader.ReadSingle();
                    }
                }
            } catch (System.IO.FileNotFoundException) {
                return -2;
            } catch {
                return -3;
            } finally {
                // The finally block runs after the returns in the catch blocks too, so the reader
                // and stream are closed on every path.
                if (reader != null)
                    reader.Close();
                if (iStreamBinFile != null)
                    iStreamBinFile.Close();
            }

            return 1;
        }

        /// <summary>
        /// Accepts a point inside the header box as it is. Otherwise, a point that fits the box
        /// lowered by 600000 on Y and 200000 on X is shifted up by those amounts; for example, Y =
        /// MINY - 600000 + 10 becomes MINY + 10. Failing both, the point goes to CheckLV95, and any
        /// exception there counts as outside.
        /// </summary>
        private static bool CheckBorder(ref double Y, ref double X) {
            if (Y >= m_Header.MINY && X >= m_Header.MINX && Y <= m_Header.MAXY && X <= m_Header.MAXX) {
                return true;
            } else {
                if (Y >= m_Header.MINY - 600000 && X >= m_Header.MINX - 200000 && Y <= m_Header.MAXY - 600000 &&
                    X <= m_Header.MAXX - 200000) {
                    Y = Y + 600000;
                    X = X + 200000;
                    return true;
                } else {
                    try {
                        return CheckLV95(ref Y, ref X);
                    } catch (Exception) {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// When CFineltra.CheckBorderLV95 accepts the point, it passes east and north by reference
        /// to ComputeFineltra with mode 1 and returns true. Whatever that call leaves in them is
        /// what GridPos uses. Exceptions propagate.
        /// </summary>
        public static bool CheckLV95(ref double east, ref double north) {
            if (fineltra.CFineltra.CheckBorderLV95(east, north)) {
                fineltra.CFineltra.ComputeFineltra(ref east, ref north, 1);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Divides each range by DIMY-1 or DIMX-1 intervals to get the node spacing. Ygrd counts up
        /// from MINY, while Xgrd counts down from MAXX. Example: MINY 0, MAXY 100 and DIMY 11 give
        /// a spacing of 10, so Y 25 gives Ygrd 2.5.
        /// </summary>
        private static void GridPos(double Y, double X, ref double Ygrd, ref double Xgrd) {
            double dely = (m_Header.MAXY - m_Header.MINY) / (m_Header.DIMY - 1);
            double delx = (m_Header.MAXX - m_Header.MINX) / (m_Header.DIMX - 1);

            Ygrd = (Y - m_Header.MINY) / dely;
            Xgrd = (m_Header.MAXX - X) / delx;
        }

        /// <summary>
        /// Fits a biquadratic surface through the 3x3 nodes around the nearest node and evaluates
        /// it at offsets k and q. Check: k 1 and q 0 give Poly0 + Poly1 + Poly4 = Z5, the node at
        /// i+1.
        /// </summary>
        private static double BiQuadratic(float[,] grid, double Ypos, double Xpos) {
            int i, j;
            double k, q;
            double[] Z = new double[9];
            double[] Poly = new double[9];
            double p = 0;

            // Math.Round sends halves to the even value, so Xpos 2.5 gives i 2 with k 0.5, and
            // Xpos 3.5 gives i 4 with k -0.5.
            i = (int)System.Math.Round(Xpos);
            j = (int)System.Math.Round(Ypos);

            // Moves an edge node one step inward so all neighbours exist; k or q can then reach a
            // size of 1.
            if (i == 0)
                i = 1;
            if (i == m_Header.DIMX - 1)
                i = m_Header.DIMX - 2;
            if (j == 0)
                j = 1;
            if (j == m_Header.DIMY - 1)
                j = m_Header.DIMY - 2;

            k = Xpos - i;
            q = Ypos - j;

            // An index outside the array throws here; the catch returns 0, which ComputeGeoid
            // applies with status 1.
            try {
                Z[0] = grid[i, j];
                Z[1] = grid[i - 1, j];
                Z[2] = grid[i - 1, j + 1];
                Z[3] = grid[i, j + 1];
                Z[4] = grid[i + 1, j + 1];
                Z[5] = grid[i + 1, j];
                Z[6] = grid[i + 1, j - 1];
                Z[7] = grid[i, j - 1];
                Z[8] = grid[i - 1, j - 1];

                Poly[0] = Z[0];
                Poly[1] = (Z[5] - Z[1]) / 2;
                Poly[2] = (Z[3] - Z[7]) / 2;
                Poly[3] = (Z[4] - Z[2] + Z[8] - Z[6]) / 4;
                Poly[4] = (Z[1] + Z[5]) / 2 - Z[0];
                Poly[5] = (Z[3] + Z[7]) / 2 - Z[0];
                Poly[6] = (Z[1] - Z[5]) / 2 + (Z[4] - Z[2] - Z[8] + Z[6]) / 4;
                Poly[7] = (Z[7] - Z[3]) / 2 + (Z[2] + Z[4] - Z[6] - Z[8]) / 4;
                Poly[8] = Z[0] - (Z[1] + Z[3] + Z[5] + Z[7]) / 2 + (Z[2] + Z[4] + Z[6] + Z[8]) / 4;

                p = Poly[0] + Poly[1] * k + Poly[2] * q + Poly[3] * k * q + Poly[4] * k * k + Poly[5] * q * q +
                    Poly[6] * k * q * q + Poly[7] * k * k * q + Poly[8] * k * k * q * q;

                return p;
            } catch (Exception) {
                return 0;
            }
        }
    }
}
