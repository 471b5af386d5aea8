/*
 * Tests CGPSref.ComputeGPSref, which converts LV95 coordinates to and from other forms chosen by a
 * flag. It also covers the packed and split angle converters and the CGlobalTransformation helpers
 * for projection, ellipsoid and datum steps. A negative flag converts from LV95 and the matching
 * positive flag converts back. lastInputFrame reports 0 or 1 for the two directions and -1 on
 * refusal. Expected values come from round trips or from comparing two computations, so most
 * checks use tolerances.
 */
using System;
using dortavel.geodesy.gpsref;
using dortavel.geodesy.gpsref.global_transformation;
using Xunit;

namespace dortavel.geodesy.tests
{
	/// <summary>
	/// Satellite frames, angle formats and the datum, ellipsoid and projection helpers.
	/// </summary>
	public class GpsrefTests
	{
		/// <summary>
		/// One arc second in radians, used both to build angles and as a tolerance.
		/// </summary>
		private const double Arcsec = Math.PI / 180 / 3600;

		[Theory]
		[InlineData(5)]
		[InlineData(10)]
		[InlineData(11)]
		[InlineData(15)]
		public void EachFlagIsUndoneByItsNegative(int flag)
		{
			double e = 2700000, n = 1250000, h = 600;
			// The negative flag takes LV95 input and sets lastInputFrame to 0. The positive flag
			// reverses it and sets 1, returning the point within 1e-3.
			Assert.Equal(0, CGPSref.ComputeGPSref(ref e, ref n, ref h, -flag));
			Assert.Equal(0, CGPSref.lastInputFrame);
			Assert.NotEqual(2700000, e);
			Assert.Equal(0, CGPSref.ComputeGPSref(ref e, ref n, ref h, flag));
			Assert.Equal(1, CGPSref.lastInputFrame);
			Assert.Equal(2700000, e, 1e-3);
			Assert.Equal(1250000, n, 1e-3);
			Assert.Equal(600, h, 1e-3);
		}

		[Fact]
		public void OutputUnitsFollowTheFlag()
		{
			double e = 2600000, n = 1200000, h = 500;
			Assert.Equal(0, CGPSref.ComputeGPSref(ref e, ref n, ref h, -5));
			// Flag -5 returns degrees divided by 0.9, that is gradians: 7.4386325 degrees becomes
			// about 8.2651472.
			Assert.Equal(7.4386325 / 0.9, e, 1e-6);
			Assert.Equal(46.9510829 / 0.9, n, 1e-6);
			e = 2600000; n = 1200000; h = 500;
			Assert.Equal(0, CGPSref.ComputeGPSref(ref e, ref n, ref h, -11));
			double x = 0, y = 0, z = 0;
			// Flag -11 gives geocentric X, Y and Z. The reference uses the same angles on grs80,
			// with 549.62 as the ellipsoidal height, which is the height flag 3 reports for this
			// point in ReframeTests.
			CGlobalTransformation.GeographicToGeocentric(46.9510829 * Math.PI / 180, 7.4386325 * Math.PI / 180, 549.62, "grs80", ref x, ref y, ref z);
			Assert.Equal(x, e, 0.05);
			Assert.Equal(z, h, 0.05);
		}

		[Fact]
		public void Flags40KeepTheHeightAndUnhandledFlagsChangeNothing()
		{
			double e = 2600000, n = 1200000, h = 500;
			// Flag -40 gives degrees but leaves the height at 500, and flag 40 reverses only the
			// position.
			Assert.Equal(0, CGPSref.ComputeGPSref(ref e, ref n, ref h, -40));
			Assert.Equal(7.4386325, e, 1e-6);
			Assert.Equal(500, h);
			Assert.Equal(0, CGPSref.ComputeGPSref(ref e, ref n, ref h, 40));
			Assert.Equal(2600000, e, 1e-3);
			Assert.Equal(500, h);
			// Flags 6 and -7 return 0 and leave the point as it was.
			Assert.Equal(0, CGPSref.ComputeGPSref(ref e, ref n, ref h, 6));
			Assert.Equal(0, CGPSref.ComputeGPSref(ref e, ref n, ref h, -7));
			Assert.Equal(2600000, e, 1e-3);
		}

		[Fact]
		public void NonLV95InputIsRefusedUnchanged()
		{
			double e = 600000, n = 200000, h = 500;
			// 600000/200000 is an LV03 point, not LV95. It is refused with -1, and all three
			// values stay as given.
			Assert.Equal(-1, CGPSref.ComputeGPSref(ref e, ref n, ref h, -2));
			Assert.Equal(-1, CGPSref.lastInputFrame);
			Assert.Equal(600000, e);
			Assert.Equal(200000, n);
			Assert.Equal(500, h);
		}

		[Fact]
		public void CheckLV95ConvertsOnlyPointsInsideTheBox()
		{
			double e = 2700000.65, n = 1230000.15;
			// Inside the LV95 box, CheckLV95 removes 2000000/1000000 and returns true. The result
			// lies outside that box, so a second call returns false and leaves it alone.
			Assert.True(CGPSref.CheckLV95(ref e, ref n));
			Assert.Equal(700000, e, 1e-6);
			Assert.Equal(230000, n, 1e-6);
			Assert.False(CGPSref.CheckLV95(ref e, ref n));
			Assert.Equal(700000, e, 1e-6);
		}

		[Fact]
		public void PackedAnglesReadWithoutFloatResidueAndKeepTheSign()
		{
			double dec = 0;
			// EL reads degrees, then minutes, then seconds after the point. For example, 46.30 is
			// 46 degrees 30 minutes, i.e. 46.5, and -46.3036 becomes -46.51 with the sign kept.
			CGPSref.SexToDecAngle(46.30, "EL", ref dec);
			Assert.Equal(46.5, dec, 1e-9);
			// 7.05 and 8.10 have no exact binary form, yet the minutes must still come out as
			// exactly 5 and 10.
			CGPSref.SexToDecAngle(7.05, "EL", ref dec);
			Assert.Equal(7 + 5.0 / 60, dec, 1e-9);
			CGPSref.SexToDecAngle(8.10, "EL", ref dec);
			Assert.Equal(8 + 10.0 / 60, dec, 1e-9);
			CGPSref.SexToDecAngle(-46.3036, "EL", ref dec);
			Assert.Equal(-46.51, dec, 1e-9);
			CGPSref.SexToDecAngle(-46.30, "EM", ref dec);
			Assert.Equal(-46.5, dec, 1e-9);
			// An unknown format code sets the result to 0.
			CGPSref.SexToDecAngle(46.30, "XX", ref dec);
			Assert.Equal(0, dec);
		}

		[Fact]
		public void PackedAnglesWriteWithoutFloatResidueAndKeepTheSign()
		{
			double dms = 0;
			// Writing reverses reading: 0.05 degrees is 3 minutes, so 7.05 packs as 7.03, and
			// -46.51 packs as -46.3036.
			CGPSref.DecToSexAngle(7.05, "EL", ref dms);
			Assert.Equal(7.03, dms, 1e-9);
			CGPSref.DecToSexAngle(-46.51, "EL", ref dms);
			Assert.Equal(-46.3036, dms, 1e-9);
			CGPSref.DecToSexAngle(-46.5, "EM", ref dms);
			Assert.Equal(-46.30, dms, 1e-9);
		}

		[Fact]
		public void SeparateDegreesMinutesAndSeconds()
		{
			double dec = 0, deg = 0, min = 0, sec = 0;
			// 46 + 30/60 + 36/3600 = 46.51.
			CGPSref.SexToDecAngle(46, 30, 36, ref dec);
			Assert.Equal(46.51, dec, 1e-9);
			// The three-part split puts the sign only on the degrees, while the two-part split
			// below also signs the minutes: -46.5 gives -46 and -30.
			CGPSref.DecToSexAngle(-46.51, ref deg, ref min, ref sec);
			Assert.Equal(new double[] { -46, 30, 36 }, new double[] { deg, min, Math.Round(sec, 6) });
			CGPSref.DecToSexAngle(-46.5, ref deg, ref min);
			Assert.Equal(new double[] { -46, -30 }, new double[] { deg, min });
		}

		[Fact]
		public void ExactProjectionMapsTheBernOriginAndInverts()
		{
			double e = 0, n = 0, lat = 0, lon = 0;
			// The angles 169028.66 and 26782.5 arc seconds project to 2600000/1200000 within 1e-2.
			CGlobalTransformation.GeographicToSwissLV95(169028.66 * Arcsec, 26782.5 * Arcsec, ref e, ref n);
			Assert.Equal(2600000, e, 1e-2);
			Assert.Equal(1200000, n, 1e-2);
			// Inverse then forward projection must return 2700000/1250000 within 1e-4.
			CGlobalTransformation.SwissLV95ToGeographic(2700000, 1250000, ref lat, ref lon);
			CGlobalTransformation.GeographicToSwissLV95(lat, lon, ref e, ref n);
			Assert.Equal(2700000, e, 1e-4);
			Assert.Equal(1250000, n, 1e-4);
		}

		[Fact]
		public void ApproximateProjectionsAgreeWithTheExactOne()
		{
			double e = 0, n = 0, lat = 0, lon = 0, latApprox = 0, lonApprox = 0;
			CGlobalTransformation.SwissLV95ToGeographic(2700000, 1250000, ref lat, ref lon);
			// The approximate forward projection lands within 1 of the exact one, and its inverse
			// within 0.05 arc seconds.
			CGlobalTransformation.SwissProjection_Approx_Gruenig(lat, lon, ref e, ref n);
			Assert.Equal(2700000, e, 1.0);
			Assert.Equal(1250000, n, 1.0);
			CGlobalTransformation.InverseSwissProjectionLV95_Approx_Gruenig(2700000, 1250000, ref latApprox, ref lonApprox);
			Assert.Equal(lat, latApprox, 0.05 * Arcsec);
			Assert.Equal(lon, lonApprox, 0.05 * Arcsec);
			// The LV03 inverse at 700000/250000 must give exactly the angles of the LV95 inverse
			// at the point 2000000/1000000 higher.
			CGlobalTransformation.InverseSwissProjectionLV03_Approx_Gruenig(700000, 250000, ref lat, ref lon);
			Assert.Equal(new double[] { latApprox, lonApprox }, new double[] { lat, lon });
		}

		[Fact]
		public void GeocentricAndGeographicRoundTripWithBothSolvers()
		{
			double x = 0, y = 0, z = 0, lat = 0, lon = 0, h = 0;
			CGlobalTransformation.GeographicToGeocentric(0.82, 0.13, 600, "bessel", ref x, ref y, ref z);
			// The datum shift and its reverse cancel, so the round trip below ends at the starting
			// values.
			CGlobalTransformation.ChtrfTo1903Plus(ref x, ref y, ref z);
			CGlobalTransformation.Plus1903ToChtrf(ref x, ref y, ref z);
			// The ellipsoid name is matched regardless of case: bessel above, BESSEL here.
			CGlobalTransformation.GeocentricToGeographic(x, y, z, "BESSEL", ref lat, ref lon, ref h);
			Assert.Equal(new double[] { 0.82, 0.13, 600 }, new double[] { Math.Round(lat, 12), Math.Round(lon, 12), Math.Round(h, 4) });
			// The second solver is checked to 10 decimals of latitude instead of 12.
			CGlobalTransformation.GeocentricToGeographic_Gruenig(x, y, z, "bessel", ref lat, ref lon, ref h);
			Assert.Equal(new double[] { 0.82, 0.13, 600 }, new double[] { Math.Round(lat, 10), Math.Round(lon, 10), Math.Round(h, 4) });
		}
	}
}
