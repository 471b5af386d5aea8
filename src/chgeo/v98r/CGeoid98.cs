/*
 * Applies a gridded geoid correction to a height at a position in the Swiss grid, using its own
 * grid file and static cache. The first successful call loads the file from an embedded resource,
 * or from a data folder if the resource is not found. Later calls reuse the loaded grid. Each call
 * checks or converts the position, maps it to fractional grid indices, interpolates with a
 * biquadratic fit over a 3x3 neighbourhood, and adds or subtracts the result. Load failures come
 * back as status codes, while errors during interpolation are thrown to the caller.
 */
using System;
using System.Runtime.InteropServices;

namespace dortavel.geodesy.chgeo.v98r {
    public class CGeoid98 {
        private const int ERRORCODE = 999999;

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

        /// <summary>
        /// Static, so every caller shares the header and the grid below.
        /// </summary>
        private static Header m_Header;

        /// <summary>
        /// Becomes true only after ReadData returns 1, so a failed load is retried on the next
        /// call.
        /// </summary>
        private static bool m_FileAlreadyRead = false;
        private static float[,] m_Geoid;

        public CGeoid98() {
        }


        /// <summary>
        /// Calculates the height correction CHGeo98
        /// </summary>
        /// <param name="height">Height value in meter</param>
        /// <param name="east">Easting value in Swiss coordinate system CH1903+
        /// or LV95 (2 ≤ E ≤ 3 millions )</param>
        /// <param name="north">Northing value in Swiss coordinate system CH1903+
        /// or LV95 (1 ≤ N ≤ 2 millions )</param>
        /// <param name="flag">Can have one of the three following values:
        /// ht = 1, undulation geoïde = -1, undefined = 2</param>
        public static int ComputeGeoid(ref double height, double east, double north,
                                       int flag, out double quote) {
            // Returns 1 on success, -1 when no accepted area holds the point, and -2 or -3 from a
            // failed load. Flag 1 subtracts the value, 2 leaves height alone, and any other value
            // adds it.
            double  Y = 0, X = 0;
            quote = 0;
            int sign, result;

            if (!m_FileAlreadyRead) {
                result = ReadData(ref m_Geoid, "CHGEO98.grd");
                if (result == -2) // problème de lecture du fichier data
                    return -2;
                if (result == -3) // problème de lecture du fichier data
                    return -3;
                m_FileAlreadyRead = true;
            }

            // Shifts made by CheckBorder act on this method's copies of east and north. With no
            // try block, an index error from BiQuadratic reaches the caller as an exception.
            if (CheckBorder(ref east, ref north)) {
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
            } else {
                return -1;
            }
        }

        /// <summary>
        /// Discards quote and otherwise behaves like the five-argument overload.
        /// </summary>
        [ComVisible(true)]
        public static int ComputeGeoid(ref double height, double east, double north,
                                       int flag) {
            double dummy;
            return ComputeGeoid(ref height, east, north, flag, out dummy);
        }

        private static System.IO.Stream getEmbeddedResource(string filename) {
            return dortavel.geodesy.resources.binaries.getEmbeddedResource(filename);
        }

        /// <summary>
        /// Swallows any error from the resource lookup and then falls back to a file under
        /// reframeLib.datasetsDir or a fixed ProgramFiles subfolder. Returns -2 on
        /// FileNotFoundException after writing it to the console, and -3 on any other failure, such
        /// as a truncated file or an unset ProgramFiles variable.
        /// </summary>
        private static int ReadData(ref float[,] data, string filename) {
            System.IO.Stream  iStreamBinFile = null;
            System.IO.BinaryReader reader = null;

            try {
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
                reader = new System.IO.BinaryReader(iStreamBinFile, System.Text.Encoding.ASCII);

                // Reads six doubles, two ints and a byte, 57 little-endian bytes in all. They are
                // stored in m_Header even if a later read fails.
                m_Header.MINY = reader.ReadDouble();
                m_Header.MAXY = reader.ReadDouble();
                m_Header.MINX = reader.ReadDouble();
                m_Header.MAXX = reader.ReadDouble();
                m_Header.MESY = reader.ReadDouble();
                m_Header.MESX = reader.ReadDouble();
                m_Header.DIMY = reader.ReadInt32();
                m_Header.DIMX = reader.ReadInt32();
                m_Header.UNIT = reader.ReadByte();

                // Element [x, y] is the (y*DIMX + x)-th float after the header. Example: with DIMX
                // 4, [1, 2] is float 9, counting from 0.
                data = new float[m_Header.DIMX, m_Header.DIMY];
                for (int y = 0; y < m_Header.DIMY; ++y) {
                    for (int x = 0; x < m_Header.DIMX; ++x) {
                        data[x, y] = reader.ReadSingle();
                    }
                }
            } catch (System.IO.FileNotFoundException fnex) { 
                Console.WriteLine(fnex.ToString());
                return -2;
            } catch {
                return -3;
            } finally {
                // Runs after the early returns in the catch blocks as well, so both objects are
                // always closed.
                if (reader != null)
                    reader.Close();
                if (iStreamBinFile != null)
                    iStreamBinFile.Close();
            }

            return 1;
        }

        /// <summary>
        /// Accepts a point inside the box. Otherwise, a point that fits the box lowered by 600000
        /// on Y and 200000 on X is shifted up by those amounts, so Y = MAXY - 600000 becomes MAXY.
        /// Failing both, CheckLV95 decides, and an exception there counts as outside.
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
        /// When CFineltra.CheckBorderLV95 accepts the point, both coordinates go by reference to
        /// ComputeFineltra with mode 1 and the result is true.
        /// </summary>
        public static bool CheckLV95(ref double east, ref double north) {
            if (fineltra.CFineltra.CheckBorderLV95(east, north)) {
                fineltra.CFineltra.ComputeFineltra(ref east, ref north, 1);
                return true;
            }
            return false;
        }


        /// <summary>
        /// Y indices grow from MINY, and X indices grow downward from MAXX, each in units of node
        /// spacing. Example: MINX 0, MAXX 50 and DIMX 6 give a spacing of 10, so X 50 maps to 0 and
        /// X 15 maps to 3.5.
        /// </summary>
        private static void GridPos(double Y, double X, ref double Ygrd, ref double Xgrd) {
            double dely = (m_Header.MAXY - m_Header.MINY) / (m_Header.DIMY - 1);
            double delx = (m_Header.MAXX - m_Header.MINX) / (m_Header.DIMX - 1);

            Ygrd = (Y - m_Header.MINY) / dely;
            Xgrd = (m_Header.MAXX - X) / delx;
        }

        /// <summary>
        /// Evaluates a biquadratic surface that passes through the 3x3 nodes around the nearest
        /// node; at k = q = 0 it returns the centre node Z0 exactly.
        /// </summary>
        private static double BiQuadratic(float[,] grid, double Ypos, double Xpos) {
            int i, j;
            double k, q;
            double[] Z = new double[9];
            double[] Poly = new double[9];
            double p = 0;

            // Picks the nearest node, with halves going to the even index. A node on the first or
            // last row or column is then moved one step inward so every neighbour read below
            // exists.
            i = (int)System.Math.Round(Xpos);
            j = (int)System.Math.Round(Ypos);

            if (i == 0)
                i = 1;
            if (i == m_Header.DIMX - 1)
                i = m_Header.DIMX - 2;
            if (j == 0)
                j = 1;
            if (j == m_Header.DIMY - 1)
                j = m_Header.DIMY - 2;

            // Offsets from the centre node in node units, normally within ±0.5 and up to ±1 next
            // to an edge.
            k = Xpos - i;
            q = Ypos - j;

            Z[0] = grid[i, j];
            Z[1] = grid[i - 1, j];
            Z[2] = grid[i - 1, j + 1];
            Z[3] = grid[i, j + 1];
            Z[4] = grid[i + 1, j + 1];
            Z[5] = grid[i + 1, j];
            Z[6] = grid[i + 1, j - 1];
            Z[7] = grid[i, j - 1];
            Z[8] = grid[i - 1, j - 1];

            // Poly1 and Poly2 are central-difference slopes, Poly4 and Poly5 are half second
            // differences, Poly3 is the cross slope, and Poly6 to Poly8 are the higher mixed
            // terms.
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
        }
    }
}
