/*
 * Tests the height grids. CGeoid and CGeoid98 add a grid value at a point, subtract it, or only
 * report it. CHtrans applies a height correction in either direction. With the datasets folder set
 * to empty, the grids come from the embedded resources, whose names are checked first.
 */
using System.Collections.Generic;
using dortavel.geodesy.chgeo.v04r;
using dortavel.geodesy.chgeo.v98r;
using dortavel.geodesy.htrans;
using dortavel.geodesy.reframe;
using Xunit;

namespace dortavel.geodesy.tests
{
	/// <summary>
	/// The geoid and height system grids, read first from the embedded copies.
	/// </summary>
	public class HeightTests
	{
		[Fact]
		public void EmbeddedChgeo2004AcceptsLV03CivilAndLV95Coordinates()
		{
			new reframeLib().SetDatasetsDir("");
			Assert.Subset(new HashSet<string>(typeof(reframeLib).Assembly.GetManifestResourceNames()),
				new HashSet<string> { "CHENyx06.bin", "CHENyx06_sidx.bin", "CHGEO04.grd", "CHGEO98.grd", "korrektur.grd", "norm-ln02.grd", "bougan.grd" });
			double quote;
			double h = 500;
			// Flag 0 adds the grid value, 0.79 at this point, and also hands it back through
			// quote.
			Assert.Equal(1, CGeoid.ComputeGeoid(ref h, 700000, 230000, 0, out quote));
			Assert.Equal(500.79, h, 1e-4);
			Assert.Equal(0.79, quote, 1e-4);
			h = 500;
			// 100000/30000 is 700000/230000 less 600000/200000, and the LV95 input below is the
			// same place. All three forms find the same value.
			Assert.Equal(1, CGeoid.ComputeGeoid(ref h, 100000, 30000, 0));
			Assert.Equal(500.79, h, 1e-4);
			h = 500;
			Assert.Equal(1, CGeoid.ComputeGeoid(ref h, 2700000.65, 1230000.15, 0));
			Assert.Equal(500.79, h, 1e-4);
		}

		[Fact]
		public void GeoidFlagsSubtractOrOnlyQuoteAndOutsideIsRefused()
		{
			double quote;
			double h = 500;
			// Flag 1 subtracts the value, and flag 2 only reports it, leaving the height
			// unchanged.
			Assert.Equal(1, CGeoid.ComputeGeoid(ref h, 700000, 230000, 1, out quote));
			Assert.Equal(499.21, h, 1e-4);
			h = 500;
			Assert.Equal(1, CGeoid.ComputeGeoid(ref h, 700000, 230000, 2, out quote));
			Assert.Equal(500, h);
			Assert.Equal(0.79, quote, 1e-4);
			// 1000000/1000000 is outside in every form, so -1 comes back and the height stays 500.
			Assert.Equal(-1, CGeoid.ComputeGeoid(ref h, 1000000, 1000000, 0, out quote));
			Assert.Equal(500, h);
		}

		[Fact]
		public void Chgeo98UsesItsOwnGrid()
		{
			new reframeLib().SetDatasetsDir("");
			double quote;
			double h = 500;
			// This grid gives 0.69 at the point where the other grid gives 0.79.
			Assert.Equal(1, CGeoid98.ComputeGeoid(ref h, 700000, 230000, 0, out quote));
			Assert.Equal(500.69, h, 1e-4);
			// Flag 1 subtracts the 0.69 again, bringing the height back to 500.
			Assert.Equal(1, CGeoid98.ComputeGeoid(ref h, 100000, 30000, 1));
			Assert.Equal(500, h, 1e-4);
			Assert.Equal(1, CGeoid98.ComputeGeoid(ref h, 2700000.65, 1230000.15, 2, out quote));
			Assert.Equal(0.69, quote, 1e-4);
			Assert.Equal(-1, CGeoid98.ComputeGeoid(ref h, 1000000, 1000000, 0));
		}

		[Fact]
		public void HtransCorrectsBothWaysInEveryCoordinateForm()
		{
			new reframeLib().SetDatasetsDir("");
			double h = 500;
			// Direction 0 adds 0.1310 at 600000/200000. Direction 1 at 0/0 subtracts the same
			// value, so 0/0 is that place in the reduced form.
			Assert.Equal(1, CHtrans.ComputeHtrans(ref h, 600000, 200000, 0));
			Assert.Equal(500.1310, h, 1e-4);
			Assert.Equal(1, CHtrans.ComputeHtrans(ref h, 0, 0, 1));
			Assert.Equal(500, h, 1e-4);
			h = 500;
			Assert.Equal(1, CHtrans.ComputeHtrans(ref h, 2600000, 1200000, 0));
			Assert.Equal(500.1310, h, 1e-4);
			Assert.Equal(-1, CHtrans.ComputeHtrans(ref h, 1000000, 1000000, 0));
		}
	}
}
