namespace dortavel.geodesy.htrans
{

	/// <summary>
	/// Turns ellipsoidal heights into natural heights and back. It interpolates three correction
	/// grids that are loaded once per process into static fields.
	/// </summary>
	public class CHtrans
	{
		/// <summary>
		/// Gravity-like constant that scales the height-dependent part of the correction.
		/// </summary>
		private const double SCHWERE = 980000;
		private const int ERRORCODE = 999999;

		//---------------------------------------------------------------------
		// Methods for the class COMCHtrans
		public int computeHtrans(ref double height, double east, double north, int flag)
		{
			return ComputeHtrans(ref height, east, north, flag, true);
		}

		public static int ComputeHtrans(ref double height, double east, double north, int flag)
		{
			return ComputeHtrans(ref height, east, north, flag, false);
		}

		//---------------------------------------------------------------------
		// HTRANS       : subroutine for computing ellipsoid-geodetic
		//             height.
		//             The program is based on the geoid height in a
		//             local data base, the Bougan anomalies and the
		//             reduction terms rtclie (central european height
		//             network normals).
		//*************************************************************************
		private static int ComputeHtrans(ref double height, double east, double north, int flag, bool throughCOM)
		{
			double Y = 0;
			double X = 0;
			int sign;
			//-------------------------------------------------------------------------
			//--- opening and reading the grid file
			if (!(m_FileAlreadyRead)) {
				// Read the data in korrektur.grd
				int retVal = ReadData(ref m_Korrektur, "korrektur.grd", throughCOM);
				if (retVal == -2) {
					// The file korrektur.grd is not found
					return -2;
				} else if (retVal == -3) {
					// IO-Error
					return -3;
				}

				// Read the data in norm-ln02.grd
				retVal = ReadData(ref m_NormLN02, "norm-ln02.grd", throughCOM);
				// Any return other than -2 or -3 counts as success, so a partial grid is never
				// flagged here.
				if (retVal == -2) {
					// The file norm-ln02.grd is not found
					return -2;
				} else if (retVal == -3) {
					// IO-Error
					return -3;
				}

				// Read the data in bougan.grd
				retVal = ReadData(ref m_Bougan, "bougan.grd", throughCOM);
				if (retVal == -2) {
					// The file bougan.grd is not found
					return -2;
				} else if (retVal == -3) {
					// IO-Error
					return -3;
				}

				// Set only after all three grids have loaded. After a failure, the next call tries
				// all three again.
				m_FileAlreadyRead = true;
			}
			//--- check if the minimum/maximum coordinates are reached
			double k1 = 0;
			double k2 = 0;
			double k3 = 0;
			int functionReturnValue = 0;
			// Can rewrite east and north in place, shifting them onto the LV03 origin, before
			// GridPos uses them.
			if (CheckBorder(ref east, ref north)) {
				try {
					// compute the grid position of the the input x,y-coordinate
					GridPos(east, north, ref X, ref Y);
					// compute the N & Bougan & the correction out of the corresponding grid
					k1 = BiQuadratic(m_NormLN02, X, Y);
					// All three grids share the one m_Header, which holds the header of the last
					// file read. This only works while all grid files have identical geometry.
					k2 = BiQuadratic(m_Bougan, X, Y);
					k3 = BiQuadratic(m_Korrektur, X, Y);

					// test the kind of the input
					if (flag == 1) {
						// ellipsoid to natural height
						sign = -1;
					} else {
						// natural to ellipsoid height
						sign = 1;
					}

					// compute the height with a temperature correction
					height = height + (sign) * (k1 - k3 - k2 * height / SCHWERE);
					functionReturnValue = 1;
				} catch (System.Exception) {
					// Any exception, including an index out of range near the grid edge, becomes
					// -1.
					functionReturnValue = -1;
				}
			} else {
				return -1;
			}
			return functionReturnValue;
		}

		//------------------------------------------------------------------------------
		//--- The file header. It contains the basic information about the grid, like
		//--- edges, number of rows/columns...
		//---
		private struct Header
		{
			public double MINY;
			// Minimaler Y-Wert.
			public double MAXY;
			// Maximaler Y-Wert.
			public double MINX;
			// Minimaler X-Wert.
			public double MAXX;
			// Maximaler X-Wert.
			public double MESY;
			// Meshsize in Y.
			public double MESX;
			// Meshsize in X.
			public int DIMY;
			// Anzahl Gitter in Y.
			public int DIMX;
			// Anzahl Gitter in X.
			public byte UNIT;
			// 0=Meter 1=cm 2=mm
		}

		private static bool m_FileAlreadyRead = false;
		private static Header m_Header;
		private static float[,] m_Bougan;
		private static float[,] m_NormLN02;
		private static float[,] m_Korrektur;

		private static System.IO.Stream getEmbeddedResource(string filename)
		{
			return resources.binaries.getEmbeddedResource(filename);
		}

		//------------------------------------------------------------------------------
		//--- Read the grid file into 2-dimensional array.
		//---
		private static int ReadData(ref float[,] data, string filename, bool throughCOM)
		{
			const int ElementSuccess = 1;
			const int ElementFileNotFound = -2;
			const int ElementIOError = -3;

			// Open the file
			System.IO.Stream file = null;
			System.IO.BinaryReader reader = null;

			try {
				if (throughCOM) {
					// First look for file in the directory given in the registry:
					string installDir = null;
					if (reframe.reframeLib.datasetsDir != null) {
						installDir = reframe.reframeLib.datasetsDir;
					} else {
						// If the registry cannot be read, try program files
						installDir = System.Environment.GetEnvironmentVariable("ProgramFiles");
						// Throws when ProgramFiles is unset. The general catch below turns that
						// into -3.
						if (!installDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) {
							installDir += System.IO.Path.DirectorySeparatorChar;
						}
						installDir += "dortavel" + System.IO.Path.DirectorySeparatorChar + "GeoSoftware" + System.IO.Path.DirectorySeparatorChar + "Data" + System.IO.Path.DirectorySeparatorChar;
					}
					string fullFilename = installDir + filename;

					file = new System.IO.FileStream(fullFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
				} else {
					// First look for embedded resource:
					try {
						file = getEmbeddedResource(filename);
					} catch {
					}
					if ((file == null)) {
						// If embedded resource not found, look for file given in the registry:
						string installDir = null;
						if (reframe.reframeLib.datasetsDir != null) {
							installDir = reframe.reframeLib.datasetsDir;
						} else {
							// If the registry cannot be read, try program files
							installDir = System.Environment.GetEnvironmentVariable("ProgramFiles");
							if (!installDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) {
								installDir += System.IO.Path.DirectorySeparatorChar;
							}
							installDir += "dortavel" + System.IO.Path.DirectorySeparatorChar + "GeoSoftware" + System.IO.Path.DirectorySeparatorChar + "Data" + System.IO.Path.DirectorySeparatorChar;
						}
						string fullFilename = installDir + filename;

						file = new System.IO.FileStream(fullFilename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
					}
				}
				reader = new System.IO.BinaryReader(file, System.Text.Encoding.ASCII);

				// File layout: six little-endian doubles, two int32 and one byte of header, then
				// DIMX*DIMY float32 with x varying fastest within each y row.
				m_Header.MINY = reader.ReadDouble();
				m_Header.MAXY = reader.ReadDouble();
				m_Header.MINX = reader.ReadDouble();
				m_Header.MAXX = reader.ReadDouble();
				m_Header.MESY = reader.ReadDouble();
				m_Header.MESX = reader.ReadDouble();
				m_Header.DIMY = reader.ReadInt32();
				m_Header.DIMX = reader.ReadInt32();

				m_Header.UNIT = reader.ReadByte();

				// Create space for the data
				data = new float[m_Header.DIMX, m_Header.DIMY];

				// Read the data
				for (int y = 0; y < m_Header.DIMY; y++) {
					for (int x = 0; x < m_Header.DIMX; x++) {
						data[x, y] = reader.ReadSingle();
					}
				}

			} catch (System.IO.FileNotFoundException) {
				return ElementFileNotFound;
			} catch (System.Exception genExc) {
				System.Console.WriteLine(genExc.Message);
				return ElementIOError;
			} finally {
				// close the reader file after the operation
				if ((reader != null))
					reader.Close();
				if ((file != null))
					file.Close();
			}

			return ElementSuccess;
		}

		//------------------------------------------------------------------------
		// checkBorder : Test if the coordinate to transform is in the definition
		//               region of the grid.
		//
		// Resultat    : True if the coordinates are in the definition
		//               region (TRUE), else FALSE
		//-------------------------------------------------------------------------
		private static bool CheckBorder(ref double Y, ref double X)
		{

			// Boxes tried in order: the plain header range, then the same range shifted by
			// -600000/-200000 (LV03 without leading digits), then LV95 through fineltra. The first
			// match wins and decides the in-place shift.
			if (Y >= m_Header.MINY & X >= m_Header.MINX & Y <= m_Header.MAXY & X <= m_Header.MAXX) {
				// LV03 format
				return true;
			} else if (Y >= (m_Header.MINY - 600000) & X >= (m_Header.MINX - 200000) & Y <= (m_Header.MAXY - 600000) & X <= (m_Header.MAXX - 200000)) {
				// Predefined no name format
				Y = Y + 600000;
				X = X + 200000;
				return true;
			} else {
				try {
					// LV95 format
					if (CheckLV95(ref Y, ref X)) {
						return true;
					} else {
						return false;
					}
				} catch (System.Exception) {
					// If no result via reframe, use LV95 anyway (compatibility to old versions)
					if (Y >= (m_Header.MINY + 2000000) & X >= (m_Header.MINX + 1000000) & Y <= (m_Header.MAXY + 2000000) & X <= (m_Header.MAXX + 1000000)) {
						Y = Y - 2000000;
						X = X - 1000000;
						return true;
					}

					// wrong data - out of range !
					return false;
				}
			}
		}

		public static bool CheckLV95(ref double east, ref double north)
		{
			if (fineltra.CFineltra.CheckBorderLV95(east, north)) {
				fineltra.CFineltra.ComputeFineltra(ref east, ref north, 1);
				return true;
			} else {
				return false;
			}
		}

		//------------------------------------------------------------------------
		// gridPos : Calculate the grid position for the given coordinates
		//           (in CH1903 - Bern 1904 format)
		//
		// ATTENTION: In DATMAN the x and y are switched in all grid files.
		//-------------------------------------------------------------------------
		private static void GridPos(double Y, double X, ref double Ygrd, ref double Xgrd)
		{
			// Example: MINY 480000, MAXY 850000, DIMY 371 gives a step of 1000, so Y = 600500 maps
			// to column 120.5.
			double stepY = ((m_Header.MAXY - m_Header.MINY) / (m_Header.DIMY - 1));
			double stepX = ((m_Header.MAXX - m_Header.MINX) / (m_Header.DIMX - 1));
			Ygrd = ((Y - m_Header.MINY) / stepY);
			// X counts down from MAXX, so row 0 of the grid is the northern edge.
			Xgrd = ((m_Header.MAXX - X) / stepX);
			return;
		}

		//-----------------------------------------------------------------------------
		//  Function Name: Interpolation
		//  Description  : internal routine for interpolation
		//
		//  Input        : E       Biquadratic polynom coefficients
		//                 Ypos    Relative Position in Grid
		//                 Xpos    Relative Position in Grid
		//-----------------------------------------------------------------------------
		private static double BiQuadratic(float[,] grid, double Ypos, double Xpos)
		{
			int i = 0;
			int j = 0;
			double u = 0;
			double v = 0;
			double[] E = new double[9];
			double[] Bu = new double[9];
			double Ergebnis = 0;

			//get the Up-left Pixel
			i = (int)System.Math.Round(Xpos);
			j = (int)System.Math.Round(Ypos);

			if (i == 0) {
				i = 1;
			}

			if (i == m_Header.DIMX - 1) {
				i = m_Header.DIMX - 2;
			}

			if (j == 0) {
				j = 1;
			}

			if (j == m_Header.DIMY - 1) {
				j = m_Header.DIMY - 2;
			}

			//calculate relative position
			u = Xpos - i;
			v = Ypos - j;

			//get corresponding height-values
			E[0] = grid[i, j];
			E[1] = grid[i - 1, j];
			E[2] = grid[i - 1, j + 1];
			E[3] = grid[i, j + 1];
			E[4] = grid[i + 1, j + 1];
			E[5] = grid[i + 1, j];
			E[6] = grid[i + 1, j - 1];
			E[7] = grid[i, j - 1];
			E[8] = grid[i - 1, j - 1];

			// Now develop the polynom coefficients...

			Bu[0] = E[0];
			Bu[1] = (E[5] - E[1]) / 2;
			Bu[2] = (E[3] - E[7]) / 2;
			Bu[3] = (E[4] - E[2] + E[8] - E[6]) / 4;
			Bu[4] = (E[1] + E[5]) / 2 - E[0];
			Bu[5] = (E[3] + E[7]) / 2 - E[0];
			Bu[6] = (E[1] - E[5]) / 2 + (E[4] - E[2] - E[8] + E[6]) / 4;
			Bu[7] = (E[7] - E[3]) / 2 + (E[2] + E[4] - E[6] - E[8]) / 4;
			Bu[8] = E[0] - (E[1] + E[3] + E[5] + E[7]) / 2 + (E[2] + E[4] + E[6] + E[8]) / 4;

			// ..and make the interpolation
			Ergebnis = Bu[0] + Bu[1] * u + Bu[2] * v + Bu[3] * u * v + Bu[4] * u * u + Bu[5] * v * v + Bu[6] * u * v * v + Bu[7] * u * u * v + Bu[8] * u * u * v * v;
			return Ergebnis;
		}

	}
}
