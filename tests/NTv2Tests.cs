/*
 * Writes a small NTv2 grid file in the test and checks that NTv2 reads it, shifts a point both
 * ways, refuses an outside point or a bad header, and dumps the nodes as text. The header is a run
 * of 16-byte records, each an 8-character label and an 8-byte value. The header is followed by
 * four floats per node.
 */
using System;
using System.IO;
using System.Text;
using dortavel.geodesy.grid;
using Xunit;

namespace dortavel.geodesy.tests
{
	/// <summary>
	/// A caller's NTv2 file, here one subgrid of 3 x 3 nodes over 7-8 E, 46-47 N.
	/// </summary>
	public class NTv2Tests
	{
		/// <summary>
		/// One arc second in radians. Grid values are in arc seconds, while the class takes and
		/// returns radians.
		/// </summary>
		private const double Arcsec = Math.PI / 180 / 3600;

		/// <summary>
		/// Node (col, line) shifts latitude by line + col / 2 and longitude by 2 col arc seconds.
		/// </summary>
		private static string WriteGrid(string gsType)
		{
			string file = TestFiles.NewTempDir() + "grid.gsb";
			using (BinaryWriter w = new BinaryWriter(File.Create(file)))
			{
				// Labels are padded to 8 ASCII bytes. Integers are written as 4 bytes plus 4 zero
				// bytes, so every header record is 16 bytes.
				Action<string> label = s => w.Write(Encoding.ASCII.GetBytes(s.PadRight(8)));
				Action<string, int> integer = (s, v) => { label(s); w.Write(v); w.Write(0); };
				Action<string, string> text = (s, v) => { label(s); label(v); };
				Action<string, double> real = (s, v) => { label(s); w.Write(v); };
				integer("NUM_OREC", 11);
				integer("NUM_SREC", 11);
				integer("NUM_FILE", 1);
				text("GS_TYPE", gsType);
				text("VERSION", "NTv2.0");
				text("SYSTEM_F", "CH1903");
				text("SYSTEM_T", "ETRS89");
				real("MAJOR_F", 6377397.155);
				real("MINOR_F", 6356078.963);
				real("MAJOR_T", 6378137.0);
				real("MINOR_T", 6356752.314);
				text("SUB_NAME", "CH");
				text("PARENT", "NONE");
				text("CREATED", "20261213");
				text("UPDATED", "20261213");
				real("S_LAT", 46 * 3600);
				real("N_LAT", 47 * 3600);
				// Longitudes are positive to the west, so 7 to 8 E is written as E_LONG -8 and
				// W_LONG -7.
				real("E_LONG", -8 * 3600);
				real("W_LONG", -7 * 3600);
				// 1800 arc seconds is half a degree, which gives 3 nodes on each axis and 9 in
				// all, matching GS_COUNT.
				real("LAT_INC", 1800);
				real("LONG_INC", 1800);
				integer("GS_COUNT", 9);
				// Each node holds a latitude shift, a longitude shift and two zero accuracies.
				for (int line = 0; line < 3; line++)
					for (int col = 0; col < 3; col++)
					{
						w.Write((float)(line + col / 2.0));
						w.Write((float)(2 * col));
						w.Write(0f);
						w.Write(0f);
					}
				real("END", 0);
			}
			return file;
		}

		[Fact]
		public void ShiftsAPointAndBack()
		{
			NTv2 grid = new NTv2(WriteGrid("SECONDS"));
			Assert.Equal(0, grid.ReadData());
			double lon = 7.25 * 3600 * Arcsec, lat = 46.25 * 3600 * Arcsec;
			Assert.Equal(0, grid.ComputeTransformation(ref lon, ref lat, 0));
			Assert.Equal((7.25 * 3600 - 3.0) * Arcsec, lon, 1e-12);
			Assert.Equal((46.25 * 3600 + 1.25) * Arcsec, lat, 1e-12);
			// Direction 1 undoes the shift, returning the start within 0.01 arc seconds.
			Assert.Equal(0, grid.ComputeTransformation(ref lon, ref lat, 1));
			Assert.Equal(7.25 * 3600 * Arcsec, lon, 0.01 * Arcsec);
			Assert.Equal(46.25 * 3600 * Arcsec, lat, 0.01 * Arcsec);
			lon = 9 * 3600 * Arcsec;
			// 9 E is outside the grid, so -2 is returned and the longitude is unchanged.
			Assert.Equal(-2, grid.ComputeTransformation(ref lon, ref lat, 0));
			Assert.Equal(9 * 3600 * Arcsec, lon);
		}

		[Fact]
		public void ReadDataReportsAMissingFileOrWhereTheHeaderBroke()
		{
			Assert.Equal(-1, new NTv2(TestFiles.NewTempDir() + "none.gsb").ReadData());
			NTv2 grid = new NTv2(WriteGrid("DEGREES"));
			// GS_TYPE DEGREES is not accepted. ReadData returns 4, the position of that header
			// record, and later transformations return the same code.
			Assert.Equal(4, grid.ReadData());
			double lon = 0.13, lat = 0.81;
			Assert.Equal(4, grid.ComputeTransformation(ref lon, ref lat, 0));
		}

		[Fact]
		public void ToXYZWritesEveryNodeWithItsShiftedPosition()
		{
			string output = TestFiles.NewTempDir() + "grid.xyz";
			new NTv2(WriteGrid("SECONDS")).ToXYZ(0, output);
			string[] lines = File.ReadAllLines(output);
			// One header line plus the 9 nodes.
			Assert.Equal(10, lines.Length);
			Assert.Equal("ID Lon Lat Lon1 Lat1 Lon2 Lat2 Lon3 Lat3 Line Col", lines[0]);
			Assert.Equal("5 7.000000 46.500000 6.998889 46.500556 25200.000000 167400.000000 25196.000000 167402.000000 2 3", lines[6]);
		}
	}
}
