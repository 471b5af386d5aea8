/*
 * Tests the planimetric mesh transformation in two forms: CFineltra, which works on the mesh
 * embedded in the assembly or on a compiled binary, and CFineltraExt, which loads a dataset by
 * name or path and exposes its triangles and spatial index. Both keep the loaded data and
 * lastInputFrame in static fields, so tests set a known state first by loading a dataset or by
 * clearing the datasets folder. Input meshes come from TestFiles.WriteMesh or the shipped CHENyx06
 * files. Binary outputs are compared byte for byte against the shipped copies.
 */
using System;
using System.Globalization;
using System.IO;
using dortavel.geodesy.fineltra;
using dortavel.geodesy.reframe;
using Xunit;

namespace dortavel.geodesy.tests
{
	/// <summary>
	/// The static mesh transformation, compiling a mesh and its index, and datasets
	/// loaded with frame detection.
	/// </summary>
	public class FineltraTests
	{
		/// <summary>
		/// Third line of a valid ASCII mesh. A file whose third line is TRIANGLES instead is
		/// refused with -2 by both loaders.
		/// </summary>
		private const string Header = "DREIECKSVERMASCHUNGSDEFINITION";

		[Fact]
		public void StaticFineltraReadsTheEmbeddedMeshWithoutADatasetsFolder()
		{
			// An empty datasets folder leaves the embedded resources as the only source for the
			// mesh.
			new reframeLib().SetDatasetsDir("");
			// Reloads the mesh from the assembly: with no datasets folder nothing else could serve it.
			Assert.True(CFineltra.buildSpatialIndexFile(TestFiles.NewTempDir() + "sidx.bin"));
			double e = 700000, n = 230000;
			// Frame 0 takes LV03 input. The result is the 2000000/1000000 offset plus a local
			// shift from the mesh of 0.65 east and 0.15 north at this point.
			Assert.Equal(1, CFineltra.ComputeFineltra(ref e, ref n, 0));
			Assert.Equal(0, CFineltra.lastInputFrame);
			Assert.Equal(2700000.65, e, 1e-6);
			Assert.Equal(1230000.15, n, 1e-6);
			// Frame 1 runs the inverse and restores the input within 1e-6.
			Assert.Equal(1, CFineltra.ComputeFineltra(ref e, ref n, 1));
			Assert.Equal(1, CFineltra.lastInputFrame);
			Assert.Equal(700000, e, 1e-6);
			Assert.Equal(230000, n, 1e-6);
			// Frame 2 is refused with -4, and lastInputFrame becomes -1.
			Assert.Equal(-4, CFineltra.ComputeFineltra(ref e, ref n, 2));
			Assert.Equal(-1, CFineltra.lastInputFrame);
		}

		[Fact]
		public void BorderChecksCoverTheBoxesEdgesIncluded()
		{
			// The LV03 box spans 460000 to 868000 east and 42000 to 322000 north. Both corners
			// count as inside, so the bounds are inclusive.
			Assert.True(CFineltra.CheckBorderLV03(460000, 42000));
			Assert.True(CFineltra.CheckBorderLV03(868000, 322000));
			Assert.False(CFineltra.CheckBorderLV03(459999, 200000));
			// The ZI box takes negative eastings such as -140000, while north 122001 falls outside
			// it.
			Assert.True(CFineltra.CheckBorderLV03ZI(-140000, 122000));
			Assert.False(CFineltra.CheckBorderLV03ZI(100000, 122001));
			// The LV95 box is the LV03 box moved by 2000000/1000000: 2460000/1322000 is its
			// corner, and an LV03 point fails.
			Assert.True(CFineltra.CheckBorderLV95(2460000, 1322000));
			Assert.False(CFineltra.CheckBorderLV95(600000, 200000));
		}

		[Fact]
		public void CompilesTheShippedMeshAndIndexByteForByte()
		{
			string dir = TestFiles.NewTempDir();
			File.Copy(TestFiles.ResourcesDir + "CHENyx06.txt", dir + "CHENyx06.txt");
			// convertAsciiToBinaryBin returns 0 on success. The index is then built from the new
			// binary into a separate file.
			Assert.Equal(0, CFineltra.convertAsciiToBinaryBin(dir + "CHENyx06.txt", dir + "CHENyx06.bin"));
			Assert.True(CFineltra.buildSpatialIndexFile(dir + "CHENyx06.bin", dir + "CHENyx06_sidx.bin"));
			Assert.Equal(File.ReadAllBytes(TestFiles.ResourcesDir + "CHENyx06.bin"), File.ReadAllBytes(dir + "CHENyx06.bin"));
			Assert.Equal(File.ReadAllBytes(TestFiles.ResourcesDir + "CHENyx06_sidx.bin"), File.ReadAllBytes(dir + "CHENyx06_sidx.bin"));
			// A missing binary makes the index build return false rather than throw.
			Assert.False(CFineltra.buildSpatialIndexFile(dir + "none.bin", dir + "none_sidx.bin"));
		}

		[Fact]
		public void ConverterRefusesBadInputAndDropsExpiredTriangles()
		{
			string dir = TestFiles.NewTempDir();
			// Return codes: -1 for a missing input file, -2 for a file whose third header line is
			// not the expected one.
			Assert.Equal(-1, CFineltra.convertAsciiToBinaryBin(dir + "none.txt", dir + "none.bin"));
			TestFiles.WriteMesh(dir + "bad.txt", "TRIANGLES", 2000000, 1000000);
			Assert.Equal(-2, CFineltra.convertAsciiToBinaryBin(dir + "bad.txt", dir + "bad.bin"));
			// The two years start at column 52. A triangle whose end year has passed is dropped,
			// while one that ends next year is kept.
			string expired = ("T00003 " + TestFiles.Name("A") + " " + TestFiles.Name("B") + " " + TestFiles.Name("C")).PadRight(52) + "1990 2000";
			string current = ("T00004 " + TestFiles.Name("A") + " " + TestFiles.Name("C") + " " + TestFiles.Name("D")).PadRight(52) + "1990 " + (DateTime.Now.Year + 1);
			TestFiles.WriteMesh(dir + "mesh.txt", Header, 2000000, 1000000, expired, current);
			Assert.Equal(0, CFineltra.convertAsciiToBinaryBin(dir + "mesh.txt", dir + "mesh.bin"));
			object[] summary = null;
			Assert.Equal(0, CFineltraExt.LoadDataset(dir + "mesh.bin", ref summary));
			// Index 4 of the summary is the triangle count. The two base triangles plus the
			// current one make 3, so the expired triangle was skipped.
			Assert.Equal(3, summary[4]);
		}

		[Fact]
		public void LoadsTheBuiltInDatasetAndDetectsTheInputFrame()
		{
			new reframeLib().SetDatasetsDir("");
			object[] summary = null;
			// With the folder empty, the bare name CHENyx06 loads the embedded data. The summary
			// holds minimum east, minimum north, maximum east, maximum north, the triangle count
			// and a fixed timestamp.
			Assert.Equal(0, CFineltraExt.LoadDataset("CHENyx06", ref summary));
			Assert.Equal(new object[] { 460000.0, 42000.0, 868000.0, 322000.0, 18, new DateTime(2007, 3, 29) }, summary);
			Assert.Equal(18, CFineltraExt.GetTriangles().Length);
			double y0 = 0, x0 = 0, cellsize = 0;
			int dimy = 0, dimx = 0;
			// The index grid starts at the box corner with cells of 10000. Along east, (868000 -
			// 460000) / 10000 = 40.8 is rounded up to 41 cells. Along north, (322000 - 42000) /
			// 10000 gives 28 cells, so there are 41 x 28 = 1148 entries.
			Assert.Equal(28 * 41, CFineltraExt.GetSpatialIndex(ref y0, ref x0, ref dimy, ref dimx, ref cellsize).Length);
			Assert.Equal(new double[] { 460000, 42000, 41, 28, 10000 }, new double[] { y0, x0, dimy, dimx, cellsize });

			IFineltraExt fineltra = new CFineltraExt();
			double e = 700000, n = 230000;
			// The instance method computeFineltra gives the same result as the static one and sets
			// the same static lastInputFrame.
			Assert.Equal(1, fineltra.computeFineltra(ref e, ref n));
			Assert.Equal(0, CFineltraExt.lastInputFrame);
			Assert.Equal(2700000.65, e, 1e-6);
			Assert.Equal(1230000.15, n, 1e-6);
			Assert.Equal(1, CFineltraExt.ComputeFineltra(ref e, ref n));
			Assert.Equal(1, CFineltraExt.lastInputFrame);
			Assert.Equal(700000, e, 1e-6);
			Assert.Equal(230000, n, 1e-6);
		}

		[Fact]
		public void OutsideTheGridOnlyTheOffsetIsApplied()
		{
			object[] summary = null;
			Assert.Equal(0, CFineltraExt.LoadDataset("CHENyx06", ref summary));
			double e = 100000, n = 100000;
			// 100000/100000 lies outside the mesh: -1 is returned and the coordinates stay as
			// given.
			Assert.Equal(-1, CFineltraExt.ComputeFineltra(ref e, ref n));
			Assert.Equal(100000, e);
			// With an outside offset set, the same point is accepted with 1, and only the offset
			// is added: 10 east and 20 north.
			CFineltraExt.setOutTtnOffset(10, 20);
			try
			{
				Assert.Equal(1, CFineltraExt.ComputeFineltra(ref e, ref n));
				Assert.Equal(100010, e);
				Assert.Equal(100020, n);
			}
			finally
			{
				// The offset is static, so it is reset here to keep later tests unaffected.
				CFineltraExt.setOutTtnOffset(0, 0);
			}
		}

		[Fact]
		public void ClearedInputIsReloadedFromTheEmbeddedDataset()
		{
			string dir = TestFiles.NewTempDir();
			TestFiles.WriteMesh(dir + "mesh.txt", Header, 2000000.5, 1000000.25);
			object[] summary = null;
			Assert.Equal(0, CFineltraExt.LoadDataset(dir + "mesh.txt", ref summary));
			// After clearing, the next computation reloads the embedded CHENyx06 mesh. The result
			// matches the built-in shift, and the triangle count is back to 18.
			CFineltraExt.clearInputFineltra();
			double e = 700000, n = 230000;
			Assert.Equal(1, CFineltraExt.ComputeFineltra(ref e, ref n));
			Assert.Equal(2700000.65, e, 1e-6);
			Assert.Equal(18, CFineltraExt.GetTriangles().Length);
		}

		[Fact]
		public void LoadsAnAsciiDatasetCompilesItOnceAndReusesTheFiles()
		{
			string dir = TestFiles.NewTempDir();
			// The second frame is the first moved by 2000000.5/1000000.25, a uniform shift over
			// the whole square.
			TestFiles.WriteMesh(dir + "mesh.txt", Header, 2000000.5, 1000000.25);
			object[] summary = null;
			Assert.Equal(0, CFineltraExt.LoadDataset(dir + "mesh.txt", ref summary));
			// For an ASCII dataset, the last summary item is the text file's last write time.
			Assert.Equal(new object[] { 500000.0, 100000.0, 520000.0, 120000.0, 2, File.GetLastWriteTime(dir + "mesh.txt") }, summary);
			// LoadDataset compiles mesh.txt into mesh.bin and mesh.bin.sidx beside it. The second
			// load must reuse both, so their timestamps do not change.
			DateTime bin = File.GetLastWriteTimeUtc(dir + "mesh.bin");
			DateTime sidx = File.GetLastWriteTimeUtc(dir + "mesh.bin.sidx");
			Assert.Equal(0, CFineltraExt.LoadDataset(dir + "mesh.txt", ref summary));
			Assert.Equal(bin, File.GetLastWriteTimeUtc(dir + "mesh.bin"));
			Assert.Equal(sidx, File.GetLastWriteTimeUtc(dir + "mesh.bin.sidx"));
			double e = 505000, n = 105000;
			Assert.Equal(1, CFineltraExt.ComputeFineltra(ref e, ref n));
			// Inside the square the uniform shift gives 505000 + 2000000.5 = 2505000.5.
			Assert.Equal(2505000.5, e, 1e-6);
			Assert.Equal(1105000.25, n, 1e-6);
		}

		[Fact]
		public void RefusesMissingFilesAndOverlappingFrames()
		{
			string dir = TestFiles.NewTempDir();
			object[] summary = null;
			Assert.Equal(-1, CFineltraExt.LoadDataset(dir + "none.txt", ref summary));
			TestFiles.WriteMesh(dir + "overlap.txt", Header, 0, 0);
			// Both frames of overlap.txt cover the same square, so the dataset is refused with -3.
			Assert.Equal(-3, CFineltraExt.LoadDataset(dir + "overlap.txt", ref summary));
			double e = 505000, n = 105000;
			Assert.Equal(1, CFineltraExt.ComputeFineltra(ref e, ref n));
			Assert.Equal(2505000, e, 1e-6);
			TestFiles.WriteMesh(dir + "bad.txt", "TRIANGLES", 2000000, 1000000);
			Assert.Equal(-2, CFineltraExt.LoadDataset(dir + "bad.txt", ref summary));
		}

		[Fact]
		public void BothConvertersReadCoordinatesWhateverTheCulture()
		{
			string dir = TestFiles.NewTempDir();
			TestFiles.WriteMesh(dir + "mesh.txt", Header, 2000000.5, 1000000.25);
			CultureInfo culture = CultureInfo.CurrentCulture;
			// de-DE uses a comma as its decimal separator, so parsing with the current culture
			// would misread the coordinates.
			CultureInfo.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				Assert.Equal(0, CFineltra.convertAsciiToBinaryBin(dir + "mesh.txt", dir + "other.bin"));
				object[] summary = null;
				Assert.Equal(0, CFineltraExt.LoadDataset(dir + "mesh.txt", ref summary));
				Assert.Equal(500000.0, summary[0]);
				// Both converters write the same bytes for the same input.
				Assert.Equal(File.ReadAllBytes(dir + "mesh.bin"), File.ReadAllBytes(dir + "other.bin"));
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void OwnCompilerWritesTheShippedMeshAndIndex()
		{
			string dir = TestFiles.NewTempDir();
			// CFineltraExt has its own converter and index writer, and each must reproduce the
			// shipped files exactly.
			Assert.Equal(0, CFineltraExt.convertAsciiToBinaryBin(TestFiles.ResourcesDir + "CHENyx06.txt", dir + "CHENyx06.bin"));
			Assert.Equal(File.ReadAllBytes(TestFiles.ResourcesDir + "CHENyx06.bin"), File.ReadAllBytes(dir + "CHENyx06.bin"));
			object[] summary = null;
			Assert.Equal(0, CFineltraExt.LoadDataset("CHENyx06", ref summary));
			// The index is written from the dataset loaded just before, here the embedded
			// CHENyx06.
			Assert.True(CFineltraExt.buildSpatialIndexFile(dir + "CHENyx06_sidx.bin"));
			Assert.Equal(File.ReadAllBytes(TestFiles.ResourcesDir + "CHENyx06_sidx.bin"), File.ReadAllBytes(dir + "CHENyx06_sidx.bin"));
		}
	}
}
