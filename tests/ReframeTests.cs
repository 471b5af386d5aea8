/*
 * Drives reframeLib through IReframe, with the datasets folder pointed at the source resources.
 * ComputeReframe takes the point, the planimetric frames in and out, and the height frames in and
 * out. Its tests cover position changes, height changes and both together. ComputeGpsref is
 * checked with flags 0 to 4 and its error returns.
 */
using dortavel.geodesy.reframe;
using Xunit;

namespace dortavel.geodesy.tests
{
	/// <summary>
	/// What a COM client does through IReframe, on the shipped datasets folder.
	/// </summary>
	public class ReframeTests
	{
		private static IReframe Reframe()
		{
			IReframe reframe = new reframeLib();
			// ResourcesDir walks up from the test binaries to src/resources, the folder holding
			// the shipped datasets.
			reframe.SetDatasetsDir(TestFiles.ResourcesDir);
			return reframe;
		}

		[Fact]
		public void PlanimetricReframeInterpolatesInTheMeshBothWays()
		{
			double e = 700000, n = 230000, h = 500;
			// Planimetric frames 0 to 1 with height frames 0 and 0 move only the position; the
			// height stays 500.
			Assert.Equal(1, Reframe().ComputeReframe(ref e, ref n, ref h, 0, 1, 0, 0));
			Assert.Equal(2700000.65, e, 1e-6);
			Assert.Equal(1230000.15, n, 1e-6);
			Assert.Equal(1, Reframe().ComputeReframe(ref e, ref n, ref h, 1, 0, 0, 0));
			Assert.Equal(700000, e, 1e-6);
			Assert.Equal(230000, n, 1e-6);
			Assert.Equal(500, h);
		}

		[Fact]
		public void OutsideTheMeshOnlyTheFalseOriginIsApplied()
		{
			double e = 900000, n = 100000, h = 500;
			// 900000/100000 is outside the mesh, so -1 is returned, yet the 2000000/1000000 offset
			// is still added.
			Assert.Equal(-1, Reframe().ComputeReframe(ref e, ref n, ref h, 0, 1, 0, 0));
			Assert.Equal(2900000, e);
			Assert.Equal(1100000, n);
		}

		[Fact]
		public void HeightsChangeByTheHtransAndGeoidGrids()
		{
			double e = 600000, n = 200000, h = 500;
			// Height frames 0 to 1 add 0.1310 at 600000/200000, and 0 to 2 add 0.6310. Frames 2 to
			// 1 from 500.6310 give 500.1310, so the step from frame 1 to 2 is 0.5.
			Assert.Equal(1, Reframe().ComputeReframe(ref e, ref n, ref h, 0, 0, 0, 1));
			Assert.Equal(500.1310, h, 1e-4);
			h = 500;
			Assert.Equal(1, Reframe().ComputeReframe(ref e, ref n, ref h, 0, 0, 0, 2));
			Assert.Equal(500.6310, h, 1e-4);
			Assert.Equal(1, Reframe().ComputeReframe(ref e, ref n, ref h, 0, 0, 2, 1));
			Assert.Equal(500.1310, h, 1e-4);
			Assert.Equal(600000, e);
			Assert.Equal(200000, n);
			e = 0;
			n = 0;
			// At 0/0, the reduced form of 600000/200000, height frames 1 to 0 remove the 0.1310
			// again.
			Assert.Equal(1, Reframe().ComputeReframe(ref e, ref n, ref h, 0, 0, 1, 0));
			Assert.Equal(500, h, 1e-4);
		}

		[Fact]
		public void HeightOnlyReframeLeavesAnLV95PositionUntouched()
		{
			double e = 2600000, n = 1200000, h = 500;
			// Planimetric frames 1 to 1 leave the LV95 position alone, while the height grids
			// still find the point and apply the same 0.1310 as at 600000/200000.
			Assert.Equal(1, Reframe().ComputeReframe(ref e, ref n, ref h, 1, 1, 0, 1));
			Assert.Equal(500.1310, h, 1e-4);
			Assert.Equal(1, Reframe().ComputeReframe(ref e, ref n, ref h, 1, 1, 1, 0));
			Assert.Equal(500, h, 1e-4);
			Assert.Equal(2600000, e);
			Assert.Equal(1200000, n);
		}

		[Fact]
		public void BothFramesFromLV03TransformHeightsBeforeThePosition()
		{
			double e = 700000, n = 230000, h = 500;
			// From LV03 both heights change by 0.9326 in total from frame 0 to 2, and the position
			// also moves to LV95.
			Assert.Equal(1, Reframe().ComputeReframe(ref e, ref n, ref h, 0, 1, 0, 2));
			Assert.Equal(2700000.65, e, 1e-6);
			Assert.Equal(1230000.15, n, 1e-6);
			Assert.Equal(500.9326, h, 1e-4);
		}

		[Fact]
		public void BothFramesFromLV95ConvertThePositionFirst()
		{
			double e = 2700000.65, n = 1230000.15, h = 500.9326;
			// From LV95 the position goes back to LV03 and the height returns to 500 within 1e-3.
			Assert.Equal(1, Reframe().ComputeReframe(ref e, ref n, ref h, 1, 0, 2, 0));
			Assert.Equal(700000, e, 1e-6);
			Assert.Equal(230000, n, 1e-6);
			Assert.Equal(500, h, 1e-3);
		}

		[Fact]
		public void BadFramesAndNothingToDoAreRefused()
		{
			double e = 600000, n = 200000, h = 500;
			// Planimetric frame codes outside 0 and 1 give -4, height frame 3 gives -5, and equal
			// in and out frames on both sides give -6; the point is left untouched.
			Assert.Equal(-4, Reframe().ComputeReframe(ref e, ref n, ref h, 2, 1, 0, 0));
			Assert.Equal(-4, Reframe().ComputeReframe(ref e, ref n, ref h, 0, -1, 0, 0));
			Assert.Equal(-5, Reframe().ComputeReframe(ref e, ref n, ref h, 0, 1, 3, 0));
			Assert.Equal(-6, Reframe().ComputeReframe(ref e, ref n, ref h, 1, 1, 2, 2));
			Assert.Equal(600000, e);
			Assert.Equal(500, h);
		}

		[Fact]
		public void GpsrefFlag3GivesLongitudeLatitudeAndBesselHeight()
		{
			double e = 2600000, n = 1200000, h = 500;
			// Flag 3 turns LV95 2600000/1200000 at height 500 into longitude and latitude in
			// degrees and ellipsoidal height 549.62. Flag 1 converts back.
			Assert.Equal(1, Reframe().ComputeGpsref(ref e, ref n, ref h, 3));
			Assert.Equal(7.4386325, e, 1e-6);
			Assert.Equal(46.9510829, n, 1e-6);
			Assert.Equal(549.62, h, 1e-2);
			Assert.Equal(1, Reframe().ComputeGpsref(ref e, ref n, ref h, 1));
			Assert.Equal(2600000, e, 1e-3);
			Assert.Equal(1200000, n, 1e-3);
			Assert.Equal(500, h, 1e-3);
		}

		[Fact]
		public void GpsrefGeocentricFlagsAndErrors()
		{
			double e = 2600000, n = 1200000, h = 500;
			// Flag 2 gives geocentric coordinates, with X between 4.3e6 and 4.4e6 here. Flag 0
			// converts back.
			Assert.Equal(1, Reframe().ComputeGpsref(ref e, ref n, ref h, 2));
			Assert.InRange(e, 4.3e6, 4.4e6);
			Assert.Equal(1, Reframe().ComputeGpsref(ref e, ref n, ref h, 0));
			Assert.Equal(2600000, e, 1e-3);
			Assert.Equal(1200000, n, 1e-3);
			Assert.Equal(500, h, 1e-3);
			// Flag 4 is refused with -2. Flag 3 on an LV03 easting returns -1 and leaves the
			// easting as given.
			Assert.Equal(-2, Reframe().ComputeGpsref(ref e, ref n, ref h, 4));
			e = 600000;
			Assert.Equal(-1, Reframe().ComputeGpsref(ref e, ref n, ref h, 3));
			Assert.Equal(600000, e);
		}
	}
}
