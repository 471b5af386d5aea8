/*
 * Converts coordinates between two frames, tracked as LV03 and LV95, by linear interpolation
 * inside a triangle mesh whose vertices are known in both frames. On first use ComputeFineltra
 * loads the mesh from a compiled binary (an embedded resource or a file), computes each frame's
 * bounding box, sizes a square-cell grid, and loads or builds a spatial index that maps each cell
 * to candidate triangles. Each conversion picks its direction from the extent box that holds the
 * input, finds the containing triangle through the index, and rewrites the coordinates in place.
 * LoadDataset and loadDatasetFile replace the mesh, compiling a text definition to binary when
 * needed and caching the index in a .sidx file beside it. All state is static and shared, and the
 * triangle weights pass from the search step to the interpolation step through m_surf.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using dortavel.geodesy;

namespace dortavel.geodesy.fineltra
{
/*
 * program to access the official swiss shift grid between lv03 and lv95
 */


	public class CFineltraExt : IFineltraExt
	{
		/// <summary>
		/// Sentinel that the triangle searches return when no triangle holds the point or the cell
		/// lookup fails; it is only ever compared, never used as an index.
		/// </summary>
		private const int ERRORCODE = 999999;


		/// <summary>
		/// One mesh triangle. TIN and T1 to T3 are fixed-width text read straight from the binary
		/// (6 and 14 characters). The L coordinates are its vertices in the frame whose box is
		/// tracked as LV03, and the G coordinates are the same vertices in the LV95 frame.
		/// Throughout, Y is the east value and X the north value.
		/// </summary>
		public struct Triangle
		{
			 public string TIN;
			 public string T1,T2,T3;
			 public double  YL1,XL1,YL2,XL2,YL3,XL3;
			 public double  YG1,XG1,YG2,XG2,YG3,XG3;
		}

		/// <summary>
		/// Bounding box of a triangle in grid-cell units (coordinate minus the frame minimum,
		/// divided by SIZERECTANGLE), not in coordinate units.
		/// </summary>
		public struct Rectangle
		{
			public double maxXRect,minXRect,maxYRect,minYRect;
		}

		//**********************************************************************
		// Structure used also for the spatial index
		//**********************************************************************
		public struct SpatialIndex
		{
			/// <summary>
			/// Indices into m_alltriangle of every triangle whose bounding box touches this cell;
			/// an empty array means the cell has no candidates.
			/// </summary>
			public int[] indextriangle;			
		}

		/// <summary>
		/// The loaded mesh, replaced as a whole by each successful binary read; GetTriangles hands
		/// out this same array.
		/// </summary>
		private static Triangle [] m_alltriangle;
		/// <summary>
		/// Cell table indexed [north cell, east cell] and sized m_DIMX by m_DIMY. It must match the
		/// current mesh and grid, which is why a stored index with different dimensions is
		/// rejected.
		/// </summary>
		private static SpatialIndex [,] m_spatialindex;
		/// <summary>
		/// Scratch box that CreateRectangle fills; because Rectangle is a struct, callers receive a
		/// copy.
		/// </summary>
		private static Rectangle m_rectangle;
		/// <summary>
		/// Three weights left by the last FindTriangleLV03 or FindTriangleLV95 call and read by the
		/// matching Perform method, so no other search may run between the two calls. It is
		/// allocated in endOfFineltraExtInit.
		/// </summary>
		private static double [] m_surf;
		

		//**********************
		//General initialization
		//**********************
		private static int m_DIMY, m_DIMX;
		private static int NT;					//number of triangles
		/// <summary>
		/// Gates lazy loading in ComputeFineltra. Only endOfFineltraExtInit sets it, once the
		/// overlap check passes; clearInputFineltra and loadDatasetFile clear it.
		/// </summary>
		private static bool m_FileAlreadyRead = false;
		/// <summary>
		/// Grid cell side in coordinate units, chosen by DimensionGrid and shared by the grid
		/// positions of both frames.
		/// </summary>
		private static double SIZERECTANGLE= 0.0;

		/// <summary>
		/// Frame of the last input that fell inside an extent box: 0 for LV03, 1 for LV95. It stays
		/// -1 until then and is left unchanged when an input lies in neither box.
		/// </summary>
		public static int lastInputFrame = -1;
		public static bool checkLVExtents = true;

		/// <summary>
		/// Frame labels taken from the two $$PK lines when a text dataset is compiled.
		/// </summary>
		private static string inputFrameName = "";
		private static string outputFrameName = "";

		/// <summary>
		/// Fallback shift that applyOutTtnOffset adds to points that find no triangle; both values
		/// at zero disable the fallback.
		/// </summary>
		private static double outTtnOffsetE = 0;
		private static double outTtnOffsetN = 0;


		/// <summary>
		/// Holds both frames' bounding boxes as static fields, so all callers share one set.
		/// GetCoordExtents fills them from every triangle vertex.
		/// </summary>
		public struct CoordExtents
		{
			public static double LV03MinY;
			public static double LV03MaxY;
			public static double LV03MinX;
			public static double LV03MaxX;
			public static double LV95MinY;
			public static double LV95MaxY;
			public static double LV95MinX;
			public static double LV95MaxX;
		}

		public CFineltraExt()
		{}

		/// <summary>
		/// Instance entry for IFineltraExt callers. It forwards to the shared static conversion, so
		/// every instance uses the same loaded mesh.
		/// </summary>
		public int computeFineltra(ref double east, ref double north)
		{
			return CFineltraExt.ComputeFineltra(ref east, ref north);

		}

		/// <summary>
		/// Converts east and north in place, in the direction implied by the box that holds them.
		/// Returns 1 on success and -1 when neither a triangle nor a fallback offset applies. On a
		/// failed first-use load it returns the load code: -2 for a missing file, -3 for unreadable
		/// data, or -6 for overlapping boxes.
		/// </summary>
		public static int ComputeFineltra(ref double east, ref double north) 
		{
			return ComputeFineltra(ref east, ref north, false);

		}


		/// <summary>
		/// When throughCOM is true the data files are read only from disk; otherwise the embedded
		/// resources are tried first.
		/// </summary>
		private static int ComputeFineltra(ref double east, ref double north, bool throughCOM) 
		{
			int indextriangle;
			double gridx = 0.0, gridy = 0.0;
			// Resets the shared scratch box before any index building this call may trigger.
			m_rectangle = new Rectangle();

			if (!m_FileAlreadyRead)
			{
				int result = ReadInputFineltra(throughCOM);

				if (result == -2)
				{
					return -2;  //a file is missing
				}
				else if (result == -3)
					return -3; //ascii file to short
			
				// The extents must exist before DimensionGrid, which sizes the grid from them. The
				// grid dimensions must exist before the spatial index is read, because the read
				// checks against them.
				GetCoordExtents();
				DimensionGrid();
				result = readSpatialIndexBin(throughCOM);
				if (result < 0 )
					return result;
				
				// Only this step marks the mesh as loaded, so any earlier failure makes the next
				// call retry the whole load.
				result = endOfFineltraExtInit();
				if (result < 0)
					return result;

			}

			
			// The LV03 box is tested first, so a point inside both boxes would be read as LV03;
			// endOfFineltraExtInit rejects meshes where this could happen.
			if (east>= CoordExtents.LV03MinY && east <= CoordExtents.LV03MaxY 
				&& north >= CoordExtents.LV03MinX && north <= CoordExtents.LV03MaxX)
			{
				lastInputFrame = 0;

				// Example: with LV03MinY at 100000 and cells of 10000, east 132500 gives gridy
				// 3.25, so the search looks in column 3.
				GridPosLV03(east, north, ref gridy, ref gridx);

				indextriangle = ApproximateSearchLV03(gridy, gridx, east, north);
				if (indextriangle != ERRORCODE)
				{
					// The search has just filled m_surf with this triangle's weights, which the
					// interpolation reads.
					PerformFineltraLV03toLV95(ref east, ref north, m_alltriangle [indextriangle]);
					return 1;   //Found a triangle solution, so returns OK (1)
				}
				else
				{
					// The point is inside the box but in no candidate triangle of its cell, or
					// outside the index range, so it falls back to the fixed offset.
					return applyOutTtnOffset(ref east, ref north);
				}
			}
			else if (east >= CoordExtents.LV95MinY && east <= CoordExtents.LV95MaxY 
				&& north >= CoordExtents.LV95MinX && north <= CoordExtents.LV95MaxX)
			{
				lastInputFrame = 1;

				GridPosLV95(east, north, ref gridy, ref gridx);
				indextriangle = ApproximateSearchLV95(gridy, gridx, east, north);

				if (indextriangle != ERRORCODE)
				{
					PerformFineltraLV95toLV03(ref east, ref north, m_alltriangle [indextriangle]);
					return 1;   //Found a triangle solution, so returns OK (1)
				}
				else
				{
					return applyOutTtnOffset(ref east, ref north);
				}
				
			}
			else
			{
				return applyOutTtnOffset(ref east, ref north);
			}
		}

		/// <summary>
		/// Seeds each minimum and maximum with vertex 1 of the first triangle, then widens them
		/// over all three vertices of every triangle, separately for the L and G coordinates. The
		/// else-if is enough because a value below the current minimum cannot also exceed the
		/// current maximum. Does nothing while no mesh is loaded.
		/// </summary>
		private static void GetCoordExtents()
		{		
			if (m_alltriangle != null)
			{
				CoordExtents.LV03MinY=m_alltriangle[0].YL1;
				CoordExtents.LV03MaxY=m_alltriangle[0].YL1;
				CoordExtents.LV03MinX=m_alltriangle[0].XL1;
				CoordExtents.LV03MaxX=m_alltriangle[0].XL1;
				CoordExtents.LV95MinY=m_alltriangle[0].YG1;
				CoordExtents.LV95MaxY=m_alltriangle[0].YG1;
				CoordExtents.LV95MinX=m_alltriangle[0].XG1;
				CoordExtents.LV95MaxX=m_alltriangle[0].XG1;

				foreach(Triangle tr in m_alltriangle)
				{
					if (tr.YL1 < CoordExtents.LV03MinY)
						CoordExtents.LV03MinY = tr.YL1;
					else if (tr.YL1 > CoordExtents.LV03MaxY)
						CoordExtents.LV03MaxY=tr.YL1;

					if (tr.YL2 < CoordExtents.LV03MinY)
						CoordExtents.LV03MinY = tr.YL2;
					else if (tr.YL2 > CoordExtents.LV03MaxY)
						CoordExtents.LV03MaxY=tr.YL2;

					if (tr.YL3 < CoordExtents.LV03MinY)
						CoordExtents.LV03MinY = tr.YL3;
					else if (tr.YL3 > CoordExtents.LV03MaxY)
						CoordExtents.LV03MaxY=tr.YL3;

					if (tr.XL1 < CoordExtents.LV03MinX)
						CoordExtents.LV03MinX = tr.XL1;
					else if (tr.XL1 > CoordExtents.LV03MaxX)
						CoordExtents.LV03MaxX=tr.XL1;

					if (tr.XL2 < CoordExtents.LV03MinX)
						CoordExtents.LV03MinX = tr.XL2;
					else if (tr.XL2 > CoordExtents.LV03MaxX)
						CoordExtents.LV03MaxX=tr.XL2;

					if (tr.XL3 < CoordExtents.LV03MinX)
						CoordExtents.LV03MinX = tr.XL3;
					else if (tr.XL3 > CoordExtents.LV03MaxX)
						CoordExtents.LV03MaxX=tr.XL3;

					
								//set LV95 minmax

					if (tr.YG1 < CoordExtents.LV95MinY)
						CoordExtents.LV95MinY = tr.YG1;
					else if (tr.YG1 > CoordExtents.LV95MaxY)
						CoordExtents.LV95MaxY=tr.YG1;

					if (tr.YG2 < CoordExtents.LV95MinY)
						CoordExtents.LV95MinY = tr.YG2;
					else if (tr.YG2 > CoordExtents.LV95MaxY)
						CoordExtents.LV95MaxY=tr.YG2;

					if (tr.YG3 < CoordExtents.LV95MinY)
						CoordExtents.LV95MinY = tr.YG3;
					else if (tr.YG3 > CoordExtents.LV95MaxY)
						CoordExtents.LV95MaxY=tr.YG3;

					if (tr.XG1 < CoordExtents.LV95MinX)
						CoordExtents.LV95MinX = tr.XG1;
					else if (tr.XG1 > CoordExtents.LV95MaxX)
						CoordExtents.LV95MaxX=tr.XG1;

					if (tr.XG2 < CoordExtents.LV95MinX)
						CoordExtents.LV95MinX = tr.XG2;
					else if (tr.XG2 > CoordExtents.LV95MaxX)
						CoordExtents.LV95MaxX=tr.XG2;

					if (tr.XG3 < CoordExtents.LV95MinX)
						CoordExtents.LV95MinX = tr.XG3;
					else if (tr.XG3 > CoordExtents.LV95MaxX)
						CoordExtents.LV95MaxX=tr.XG3;
				}
			}
		}
		/// <summary>
		/// Returns the live mesh array, not a copy, so changes made by the caller affect later
		/// conversions.
		/// </summary>
		public static Triangle[] GetTriangles()
		{
			return m_alltriangle;
		}


		/// <summary>
		/// Reports the index together with its grid geometry: the origin at the LV03 minima, the
		/// cell counts and the cell side. The returned array is the live shared one.
		/// </summary>
		public static SpatialIndex[,] GetSpatialIndex(ref double y0, ref double x0, ref int dimy, ref int dimx, ref double cellsize)
		{
			y0 = CoordExtents.LV03MinY;
			x0 = CoordExtents.LV03MinX;
			dimy = m_DIMY;
			dimx = m_DIMX;
			cellsize = SIZERECTANGLE;
			return m_spatialindex;
		}

		/// <summary>
		/// Example: setOutTtnOffset(1000, -500) makes an unmatched point 600000/200000 come back as
		/// 601000/199500 with result 1.
		/// </summary>
		public static void setOutTtnOffset(double east, double north)
		{
			outTtnOffsetE = east;
			outTtnOffsetN = north;
		}

		private static int applyOutTtnOffset(ref double east, ref double north)
		{
			// An all-zero offset means no fallback is set, so the caller gets -1 and the
			// coordinates stay as they were.
			if (outTtnOffsetE == 0.0 && outTtnOffsetN == 0.0)
				return -1; // if the program didn't return ok, it means little south extra territory out of our grid 

			east += outTtnOffsetE;
			north += outTtnOffsetN;

			return 1;   //Found a triangle solution, so returns OK (1)
		}


		private static Stream getEmbeddedResource(string filename)
		{
			return resources.binaries.getEmbeddedResource(filename);
		}

		/// <summary>
		/// Picks the source of the built-in mesh and hands the stream to the parsing overload.
		/// Files are looked for in reframeLib.datasetsDir or, when that is null, in a fixed
		/// subfolder of the ProgramFiles directory. A FileNotFoundException becomes -2; any other
		/// failure while opening, including a missing directory, becomes -3.
		/// </summary>
		private static int ReadInputFineltra (bool throughCOM)
		{
			//**********************************************************************
			//Open and read the input file			
			//**********************************************************************

			Stream infile = null;

			try 
			{
				if (throughCOM)
				{
					String datafilepath = reframe.reframeLib.datasetsDir;
					if (datafilepath == null)
					{
						datafilepath = Environment.GetEnvironmentVariable("ProgramFiles");
						if (!datafilepath.EndsWith(Path.DirectorySeparatorChar.ToString()))
							datafilepath = datafilepath + Path.DirectorySeparatorChar;
						datafilepath = datafilepath + "dortavel\\GeoSoftware\\Data\\";
					}
					datafilepath = datafilepath + "CHENyx06.bin";
					infile =  new FileStream(datafilepath, FileMode.Open, FileAccess.Read, FileShare.Read);   // Opens a Stream for read access
				}
				else
				{
					
					try 
					{
						// Any failure to get the resource falls through to the file on disk.
						infile = getEmbeddedResource("CHENyx06.bin");
					}
					catch
					{
						String datafilepath = reframe.reframeLib.datasetsDir;
						if (datafilepath == null)
						{
							datafilepath = Environment.GetEnvironmentVariable("ProgramFiles");
							if (!datafilepath.EndsWith(Path.DirectorySeparatorChar.ToString()))
								datafilepath = datafilepath + Path.DirectorySeparatorChar;
							datafilepath = datafilepath + "dortavel\\GeoSoftware\\Data\\";
						}
						datafilepath = datafilepath + "CHENyx06.bin";
						infile =  new FileStream(datafilepath, FileMode.Open, FileAccess.Read, FileShare.Read);   // Opens a Stream for read access
					}
				}
			}
			catch(FileNotFoundException f)
			{
				Console.WriteLine(f.ToString()); //File doesn't exist.
				return(-2); //missing file
			}
			catch
			{
				return(-3);
			}

			if (infile != null)
			{
				int result = ReadInputFineltra(infile);

				infile.Close();
				return result;
			}
			else
				return -3; // corrupted file

		}	//end of subroutine

		/// <summary>
		/// Parses the layout written by convertAsciiToBinaryBin. It reads four 80-character header
		/// lines, the first starting with COMPILED FILE, then an int32 triangle count. Each
		/// triangle then has 6+14+14+14 characters and two skipped int32 year fields. Next come six
		/// doubles of L coordinates per triangle, then six doubles of G coordinates per triangle.
		/// The ASCII reader takes one byte per character, so these widths are byte counts. Returns
		/// 0, or -3 on a bad header or any read error.
		/// </summary>
		private static int ReadInputFineltra (Stream fs)
		{
			
			char[] charsbrought;
			BinaryReader brreader = null;


			try 
			{
				brreader = new BinaryReader(fs, Encoding.ASCII);

				charsbrought=brreader.ReadChars(80);

				string compFile = new string(charsbrought);
				if (compFile.Substring(0, 13)!="COMPILED FILE")
					return -3;

				charsbrought=brreader.ReadChars(80);
				charsbrought=brreader.ReadChars(80);
				charsbrought=brreader.ReadChars(80);

				NT = brreader.ReadInt32();
				// The count is used as read. Both coordinate blocks that follow are read in this
				// same triangle order.
				m_alltriangle = new Triangle[NT];

				for (int i=0;i<NT;i++)
				{
					charsbrought=brreader.ReadChars(6);
					m_alltriangle[i].TIN = new String(charsbrought);

					charsbrought=brreader.ReadChars(14);
					m_alltriangle[i].T1 = new String(charsbrought);

					charsbrought=brreader.ReadChars(14);
					m_alltriangle[i].T2 = new String(charsbrought);

					charsbrought=brreader.ReadChars(14);
					m_alltriangle[i].T3 = new String(charsbrought);

					brreader.ReadInt32();
					brreader.ReadInt32();
				}
				for (int i=0;i<NT;i++)
				{
					m_alltriangle[i].YL1 = brreader.ReadDouble();
					m_alltriangle[i].XL1 = brreader.ReadDouble();
					m_alltriangle[i].YL2 = brreader.ReadDouble();
					m_alltriangle[i].XL2 = brreader.ReadDouble();
					m_alltriangle[i].YL3 = brreader.ReadDouble();
					m_alltriangle[i].XL3 = brreader.ReadDouble();
				}

				for (int i=0;i<NT;i++)
				{
					m_alltriangle[i].YG1 = brreader.ReadDouble();
					m_alltriangle[i].XG1 = brreader.ReadDouble();
					m_alltriangle[i].YG2 = brreader.ReadDouble();
					m_alltriangle[i].XG2 = brreader.ReadDouble();
					m_alltriangle[i].YG3 = brreader.ReadDouble();
					m_alltriangle[i].XG3 = brreader.ReadDouble();
				}
			}
			catch(FileNotFoundException f)
			{
				Console.WriteLine(f.ToString()); //File doesn't exist.
				return(-2);
			}
			catch
			{
				return(-3);
			}
			finally
			{
				// Closing the reader also closes the stream passed in, which is how the streams
				// opened in loadDatasetFile are released.
				if (brreader != null)
					brreader.Close();
			}

			return(0);
		}	//end of subroutine

		/// <summary>
		/// Only forces the next load to re-read; the old mesh and index stay in memory until they
		/// are replaced.
		/// </summary>
		public static void clearInputFineltra()
		{

			m_FileAlreadyRead = false;
			//no need to free any memory
		}

		/// <summary>
		/// Loads a mesh and returns a summary: LV03 minimum east, minimum north, maximum east,
		/// maximum north, the triangle count and a timestamp. The built-in name reloads the
		/// embedded data with a fixed default timestamp. Any other value is taken as a file path,
		/// and that file's last write time is reported.
		/// </summary>
		public static int LoadDataset(string nameOrFile, ref object [] summary)
		{
			//**********************************************************************
			//Open and read the input file			 
			//**********************************************************************
			
			int result = 0;			
			DateTime dt = new DateTime(2007, 3, 29);   		//default file datetime

			clearInputFineltra();
    		
			if (nameOrFile != "CHENyx06")
			{
				result = loadDatasetFile(nameOrFile);
				
				// Maps loadDatasetFile codes onto this method's set. Its -3 (bad converted data)
				// becomes -2, and -4 to -6 (deletion or overlap failures) become -3; -1 and -2
				// pass through.
				switch (result)
				{
					case -3:
						return -2;
					case -4:
					case -5:
					case -6:
						return -3;
					case 0:
						break;
					default:
						return result;
				}	
				dt = File.GetLastWriteTime(nameOrFile);
			}

			m_rectangle = new Rectangle();

			// A successful custom load has already set m_FileAlreadyRead, so this block runs only
			// for the built-in name.
			if (!m_FileAlreadyRead)
			{
				
				result = ReadInputFineltra(false);

				if (result < 0)
				{
					return result; 
				}

				GetCoordExtents();
				DimensionGrid();

				result = readSpatialIndexBin(false);
				if (result < 0 )
					return -3;
				
				endOfFineltraExtInit();
			}
			summary = new Object [6];
			summary[0]=CoordExtents.LV03MinY;
			summary[1]=CoordExtents.LV03MinX;
			summary[2]=CoordExtents.LV03MaxY;
			summary[3]=CoordExtents.LV03MaxX;
			summary[4]=NT;
			summary[5]=dt;
			return 0;
		}


		/// <summary>
		/// Loads a mesh from a path to either a compiled .bin or a text definition. For text, a
		/// companion .bin name is made by replacing the last four characters (grid.txt becomes
		/// grid.bin), and that file is rebuilt whenever it is older than the text. The index cache
		/// is the .bin name plus .sidx. Returns 0 on success, -1 when the file is missing, or the
		/// converter's codes. It returns -2 when a .bin cannot be read or the index cannot be
		/// written, -4 or -5 when a stale file cannot be deleted, and -6 from the overlap check.
		/// </summary>
		public static int loadDatasetFile(string datasetFile)
		{
			//skip all init and do it on open
			m_FileAlreadyRead = false;

			string datasetBinFile = datasetFile;
			string datasetSpatialIndexFile = datasetFile + ".sidx";

			int result = 0;
			bool asciimode = false;

			// Repeats only after an existing .bin, newer than the text, failed to parse and was
			// deleted; the next pass then compiles it afresh.
			while (true)
			{
				if (!File.Exists(datasetFile))
					return -1;

				if (Path.GetExtension(datasetFile).ToLower() != ".bin")
				{
					datasetBinFile = datasetFile.Substring(0, datasetFile.Length - 4) + ".bin";
					datasetSpatialIndexFile = datasetBinFile + ".sidx";
				
					if (File.Exists(datasetBinFile))
					{
						DateTime lastWriteTimeBin = File.GetLastWriteTime(datasetBinFile);
						DateTime lastWriteTimeAscii = File.GetLastWriteTime(datasetFile);
						
						TimeSpan ts= lastWriteTimeBin.Subtract(lastWriteTimeAscii);
						// A negative span means the .bin predates the text, so it is recompiled
						// and the now stale index is removed; an equal or newer .bin is reused.
						if (ts.TotalSeconds < 0)   // old bin, needs update
						{
							result = convertAsciiToBinaryBin(datasetFile, datasetBinFile);
							if (result < 0)
								return result;

							if (File.Exists(datasetSpatialIndexFile))
							{
								try
								{
									File.Delete(datasetSpatialIndexFile);
								}
								catch (Exception)
								{
									return -5;
								}
							}
						}
						else
							asciimode = true;
					}
					else          
					{
						result = convertAsciiToBinaryBin(datasetFile, datasetBinFile);	
						if (result < 0)
							return result;
						if (File.Exists(datasetSpatialIndexFile))
						{
							try
							{
								File.Delete(datasetSpatialIndexFile);
							}
							catch (Exception)
							{
								return -5;
							}
						}
					}
				}
					
				// ReadInputFineltra closes this stream through its reader.
				FileStream infile =  new FileStream(datasetBinFile, FileMode.Open, FileAccess.Read);
					
				result = ReadInputFineltra (infile);

				if (result >= 0)
				{
					// The extents and grid dimensions are needed before an index file can be
					// checked against them.
					GetCoordExtents();
					DimensionGrid();
					break;
				}

				// A .bin given directly cannot be regenerated, so a parse failure is final.
				if (!asciimode)
					return -2;

				try
				{
					File.Delete(datasetBinFile);
				}
				catch (Exception)
				{
					return -4;
				}
			}
			
			// The cached index is reused only if it is at least as new as the .bin and its stored
			// dimensions match the current grid; otherwise it is rebuilt and rewritten.
			if (File.Exists(datasetSpatialIndexFile))
			{
				DateTime lastWriteTimeSidx = File.GetLastWriteTime(datasetSpatialIndexFile);
				DateTime lastWriteTimeBin = File.GetLastWriteTime(datasetBinFile);
				
				TimeSpan ts= lastWriteTimeSidx.Subtract(lastWriteTimeBin);

				if (ts.TotalSeconds >= 0)
				{
					FileStream infile =  new FileStream(datasetSpatialIndexFile, FileMode.Open, FileAccess.Read);

					if (readSpatialIndexFromFile(infile) >= 0)
					{
						return endOfFineltraExtInit();
					}
				}
			}

			if (buildSpatialIndexFile(datasetSpatialIndexFile))
			{
				return endOfFineltraExtInit();
			}
			return -2;
		}


		private static int endOfFineltraExtInit()
		{
			// Fresh weight storage, needed before the first triangle test, which writes into it.
			m_surf = new double [3];
			GetCoordExtents();
			// The two frames are told apart purely by which extent box contains the input. If the
			// boxes overlap, an input could be read in the wrong frame, so the dataset is rejected
			// with -6 and is not marked as loaded.
			if (CoordExtents.LV03MinX <= CoordExtents.LV95MaxX
				&& CoordExtents.LV03MaxX >= CoordExtents.LV95MinX
				&& CoordExtents.LV03MinY <= CoordExtents.LV95MaxY
				&& CoordExtents.LV03MaxY >= CoordExtents.LV95MinY)
				return -6;
			
			m_FileAlreadyRead = true;
			return 0;
		}

		/// <summary>
		/// Compiles a text dataset into the binary layout that ReadInputFineltra reads. The text
		/// starts with three header lines, the third beginning with DREIECKSVERMASCHUNGSDEFINITION
		/// in any case. Triangle lines follow up to a -999 line. Next comes a $$PK line naming the
		/// input frame, then input points up to -999, then a second $$PK line naming the output
		/// frame, then output points to end of file. Returns 0, -1 if the text cannot be opened, -4
		/// if the binary cannot be created, -2 on a bad header or missing $$PK line, and -3 when a
		/// triangle names a point absent from either list.
		/// </summary>
		public static int convertAsciiToBinaryBin(string asciiFile, string binFile)
		{
			FileStream asciifs=null, binfs = null;
			StreamReader srasciifile = null;
			BinaryWriter binww = null;
			UTF8Encoding utf8enc = new UTF8Encoding(false);

			try 
			{
				asciifs =  new FileStream(asciiFile, FileMode.Open, FileAccess.Read);   // Opens a Stream for read access
				srasciifile = new StreamReader(asciifs, utf8enc);
			}
			catch (Exception)
			{
				return -1;
			}	

			try
			{
				binfs =  new FileStream(binFile, FileMode.Create, FileAccess.ReadWrite);   // Opens a Stream for write access
				binww = new BinaryWriter(binfs, utf8enc);
			}
			catch (Exception)
			{
				srasciifile.Close();
				asciifs.Close();
				return -4;
			}

			Byte[] enc;
			String sLine;

			// The first header line is the marker the reader checks, padded with spaces to 80
			// bytes.
			string temp = "COMPILED FILE" + new string(' ', 67);
			UTF8Encoding encoding = new UTF8Encoding();
			enc = encoding.GetBytes(temp);
			binww.Write(enc);	
    		
			//copy first 3 lines
			for(int i = 0; i<3; i++)
			{
				// Each header line is cut or padded to exactly 80 characters and written as ASCII,
				// one byte a character, to keep the binary layout fixed.
				sLine = srasciifile.ReadLine().PadRight(80, ' ').Substring(0, 80);
				
				//check first char, 
				//might indicate the ascii file is corrupted
				if (i == 2 && sLine.Substring(0, 30).ToUpper() != "DREIECKSVERMASCHUNGSDEFINITION")
				{
					srasciifile.Close();
					asciifs.Close();
					binww.Close();
					binfs.Close();
					return -2;
				}
				enc = Encoding.ASCII.GetBytes(sLine);
				binww.Write(enc);
			}

			ArrayList acceptedGridLines = new ArrayList();

			int triangleCount = 0;
			while (true)
			{
				// Triangle line columns are 0-5 for the identifier, 7-20, 22-35 and 37-50 for the
				// three vertex names, 52-55 for the start year and 57-60 for the end year. Padding
				// to 67 keeps every Substring call in range.
				sLine = srasciifile.ReadLine().PadRight(67, ' '); 

				if (sLine.Substring(0, 4) == "-999")
					break;
				
				// A triangle with an end year is kept only while that year is later than the
				// current year, so one ending this year is already dropped; a blank end year is
				// always kept.
				if (sLine.Substring(57, 4).Trim() != "")
				{
					int endYear = Convert.ToInt32(sLine.Substring(57, 4).Trim());
					DateTime current = DateTime.Now;
					if (endYear > current.Year)
					{
						acceptedGridLines.Add(sLine);
						triangleCount++;
					}
				}
				else
				{
					acceptedGridLines.Add(sLine);
					triangleCount++;
				}
			}

			binww.Write(triangleCount);
			string tin, t1, t2, t3;
			foreach(string line in acceptedGridLines)
			{
				tin = line.Substring(0, 6);
				t1 = line.Substring(7, 14);
				t2 = line.Substring(22, 14);
				t3 = line.Substring(37, 14);
				string start = line.Substring(52, 4).Trim();
				string end = line.Substring(57, 4).Trim();
				enc = encoding.GetBytes(tin);
				binww.Write(enc);
				enc = encoding.GetBytes(t1);
				binww.Write(enc);
				enc = encoding.GetBytes(t2);
				binww.Write(enc);
				enc = encoding.GetBytes(t3);
				binww.Write(enc);
				// A blank year is written as 0, the value Convert.ToInt32 returns for a null
				// string.
				if (start != "")
					binww.Write(Convert.ToInt32(start));
				else
					binww.Write(Convert.ToInt32(null));
				if (end != "")
					binww.Write(Convert.ToInt32(end));
				else
					binww.Write(Convert.ToInt32(null));
			}


			sLine = srasciifile.ReadLine().PadRight(4, ' ');
			if (sLine.Substring(0,4)!="$$PK")
			{
				srasciifile.Close();
				asciifs.Close();
				binww.Close();
				binfs.Close();
				return -2;				
			}
			// Everything after $$PK, trimmed, becomes the frame label.
			inputFrameName = sLine.Substring(4, sLine.Length-4).Trim();

			Hashtable inpointshash = new Hashtable();
			// One struct is reused for every line. Hashtable.Add stores a boxed copy, so later
			// edits do not change stored points.
			binPoint tempPoint = new binPoint();
			while(true)
			{
				// Point line columns are 0-13 for the name, 15-26 for east and 27-38 for north
				// (parsed in invariant culture, so a dot is the decimal mark), and 40-43 for the
				// year.
				sLine = srasciifile.ReadLine().PadRight(44, ' '); 

				if (sLine.Substring(0, 4)=="-999")
					break;
					
				tempPoint.name = sLine.Substring(0, 14);
				tempPoint.e = Convert.ToDouble(sLine.Substring(15, 12), System.Globalization.CultureInfo.InvariantCulture);
				tempPoint.n = Convert.ToDouble(sLine.Substring(27, 12), System.Globalization.CultureInfo.InvariantCulture);
				tempPoint.yearAdd = sLine.Substring(40, 4).Trim();

				if (tempPoint.yearAdd == "")
				{
					tempPoint.yearAdd = null;
				}

				try
				{
					inpointshash.Add(tempPoint.name, tempPoint);
				}
				catch (ArgumentException)
				{
					// For a duplicate name the entry with the larger year wins, a missing year
					// counting as 0. Example: 1995 then 2003 keeps 2003; with equal years the
					// first entry stays.
					binPoint comp = (binPoint) inpointshash[tempPoint.name];
					if (Convert.ToInt32(tempPoint.yearAdd) > Convert.ToInt32(comp.yearAdd))
					{
                        inpointshash[tempPoint.name] = tempPoint;
					}					
				}	
			}

			sLine = srasciifile.ReadLine().PadRight(4, ' ');
			if (sLine.Substring(0,4)!="$$PK")
			{
				srasciifile.Close();
				asciifs.Close();
				binww.Close();
				binfs.Close();
				return -2;				
			}
			outputFrameName = sLine.Substring(4, sLine.Length-4).Trim();

			Hashtable outpointshash = new Hashtable();
			// Output points are read until end of file, with no terminator line; blank lines are
			// skipped.
			while(srasciifile.Peek() > 0)
			{
				sLine = srasciifile.ReadLine().PadRight(44, ' '); 
				if (sLine.Trim() == "")
					continue;

				tempPoint.name = sLine.Substring(0, 14);

				tempPoint.e = Convert.ToDouble(sLine.Substring(15, 12), System.Globalization.CultureInfo.InvariantCulture);
				tempPoint.n = Convert.ToDouble(sLine.Substring(27, 12), System.Globalization.CultureInfo.InvariantCulture);
				tempPoint.yearAdd = sLine.Substring(40, 4).Trim();
				if (tempPoint.yearAdd == "")
				{
					tempPoint.yearAdd = null;
				}

				try
				{
					outpointshash.Add(tempPoint.name, tempPoint);
				}
				catch (ArgumentException)
				{
					// Same rule as for input points: a later year replaces the stored point.
					binPoint comp = (binPoint) outpointshash[tempPoint.name];
					if (Convert.ToInt32(tempPoint.yearAdd) > Convert.ToInt32(comp.yearAdd))
						outpointshash[tempPoint.name] = tempPoint;
				}			
			}

			// Vertex names keep their padding, so they must match the point names character for
			// character. A missing name yields null, and unboxing null throws, which is reported
			// as -3.
			binPoint a, b, c;
						
			try
			{
				//save in the binaryfile the input coordinates of the triangle vertices
				foreach(string line in acceptedGridLines)
				{
					t1 = line.Substring(7, 14);
					t2 = line.Substring(22, 14);
					t3 = line.Substring(37, 14);
					a = (binPoint) inpointshash[t1];
					b = (binPoint) inpointshash[t2];
					c = (binPoint) inpointshash[t3];
					binww.Write(a.e);
					binww.Write(a.n);
					binww.Write(b.e);
					binww.Write(b.n);
					binww.Write(c.e);
					binww.Write(c.n);
				}
				//save in the binaryfile the transformed coordinates of the triangle vertices
				foreach(string line in acceptedGridLines)
				{
					t1 = line.Substring(7, 14);
					t2 = line.Substring(22, 14);
					t3 = line.Substring(37, 14);
					a = (binPoint) outpointshash[t1];
					b = (binPoint) outpointshash[t2];
					c = (binPoint) outpointshash[t3];
					binww.Write(a.e);
					binww.Write(a.n);
					binww.Write(b.e);
					binww.Write(b.n);
					binww.Write(c.e);
					binww.Write(c.n);
				}
			}
			catch (Exception)
			{
				srasciifile.Close();
				asciifs.Close();
				binww.Close();
				binfs.Close();
				return -3;
			}

			srasciifile.Close();  
			asciifs.Close();
			binww.Close();
			binfs.Close();
			
			return 0;
		}	//end of subroutine


		/// <summary>
		/// Builds the index in memory for the current mesh and grid, then saves it. The in-memory
		/// index is kept even when saving fails and false is returned.
		/// </summary>
		public static bool buildSpatialIndexFile(string output)
		{
			m_spatialindex = new SpatialIndex[m_DIMX,m_DIMY];
			CreateSpatialIndex();
			return writeSpatialIndexToFile(output);
		}

		/// <summary>
		/// Layout: int32 m_DIMX, then int32 m_DIMY, then for each north cell and, within it, each
		/// east cell, an int32 count followed by that many triangle indices.
		/// readSpatialIndexFromFile reads in the same order.
		/// </summary>
		private static bool writeSpatialIndexToFile(string outputfile)
		{

			FileStream fs = null;
			BinaryWriter brwSpatialIndex = null;

			try 
			{
				fs = new FileStream(outputfile, FileMode.Create);
				brwSpatialIndex = new BinaryWriter(fs, Encoding.ASCII);

				brwSpatialIndex.Write(m_DIMX);
				brwSpatialIndex.Write(m_DIMY);

				for (int i=0; i<m_DIMX; i++)
				{
					for (int j=0; j<m_DIMY; j++)
					{
						brwSpatialIndex.Write(m_spatialindex[i,j].indextriangle.Length);
						for (int k=0;k<m_spatialindex[i,j].indextriangle.Length;k++)
						{
							brwSpatialIndex.Write(m_spatialindex[i,j].indextriangle[k]);
						}
					}
				}
			}
			catch (Exception)
			{
				if (brwSpatialIndex != null)
					brwSpatialIndex.Close();
				if (fs != null)
					fs.Close();

				return false;
			}
			brwSpatialIndex.Close();
			fs.Close();
			return true;
		}


		/// <summary>
		/// Gets the built-in index the same way ReadInputFineltra gets the mesh: resource first,
		/// then disk. When the file is missing or an ArgumentNullException arises, the index is
		/// built in memory instead and 0 is returned; other open failures give -3.
		/// </summary>
		private static int readSpatialIndexBin(bool throughCOM)
		{
			//**********************************************************************
			//Open and read the input file			
			//**********************************************************************

			Stream infile = null;

			try 
			{
				if (throughCOM)
				{
					String datafilepath = reframe.reframeLib.datasetsDir;
					if (datafilepath == null)
					{
						datafilepath = Environment.GetEnvironmentVariable("ProgramFiles");
						if (!datafilepath.EndsWith(Path.DirectorySeparatorChar.ToString()))
							datafilepath = datafilepath + Path.DirectorySeparatorChar;
						datafilepath = datafilepath + "dortavel\\GeoSoftware\\Data\\";
					}
					datafilepath = datafilepath + "CHENyx06_sidx.bin";
					infile =  new FileStream(datafilepath, FileMode.Open, FileAccess.Read);   // Opens a Stream for read access
				}
				else
				{
					
					try 
					{
						infile = getEmbeddedResource("CHENyx06_sidx.bin");
					}
					catch {}

					// A resource lookup that throws and one that returns null both lead to the
					// disk file.
					if (infile == null)
					{
						String datafilepath = reframe.reframeLib.datasetsDir;
						if (datafilepath == null)
						{
							datafilepath = Environment.GetEnvironmentVariable("ProgramFiles");
							if (!datafilepath.EndsWith(Path.DirectorySeparatorChar.ToString()))
								datafilepath = datafilepath + Path.DirectorySeparatorChar;
							datafilepath = datafilepath + "dortavel\\GeoSoftware\\Data\\";
						}
						datafilepath = datafilepath + "CHENyx06_sidx.bin";
						infile =  new FileStream(datafilepath, FileMode.Open, FileAccess.Read);   // Opens a Stream for read access
					}
				}

			}
			catch(FileNotFoundException)
			{
				// The index file is missing, so the index is built from the loaded mesh; infile
				// stays null, so 0 is returned below.
				m_spatialindex = new SpatialIndex[m_DIMX,m_DIMY];
				CreateSpatialIndex();
				
			}
			catch(ArgumentNullException)
			{
				m_spatialindex = new SpatialIndex[m_DIMX,m_DIMY];
				CreateSpatialIndex();				
			}
			catch
			{
				if (infile != null)
					infile.Close();
				return -3;
			}
			
			if (infile == null)
				return 0;
			
			int result = readSpatialIndexFromFile(infile);
			infile.Close();
			return result;
		}

		/// <summary>
		/// Returns -3 when the stored dimensions differ from the current grid, so an index made for
		/// another mesh or cell size is not used. In that case m_spatialindex is left untouched.
		/// </summary>
		private static int readSpatialIndexFromFile(Stream fs)
		{
			
			BinaryReader brreader = null;

			try 
			{
				brreader = new BinaryReader(fs, Encoding.ASCII);

				int tmpDimX = brreader.ReadInt32();
				int tmpDimY = brreader.ReadInt32();

				if (tmpDimX == m_DIMX && tmpDimY == m_DIMY)
				{
					m_spatialindex = new SpatialIndex[m_DIMX,m_DIMY];
					int length;
					int[] array;
					for (int i=0;i<m_DIMX;i++)
					{
						for (int j=0;j<m_DIMY;j++)
						{
							length = brreader.ReadInt32();
							array = new int[length];
							for (int k=0;k<length;k++)
							{
								array[k]=brreader.ReadInt32();
							}
							m_spatialindex[i,j].indextriangle = array;
						}
					}
				}
				else
				{
					if (brreader != null)
						brreader.Close();
					return -3; //spatial dimension weird
				}
			}
			catch(FileNotFoundException)
			{
				m_spatialindex = new SpatialIndex[m_DIMX,m_DIMY];
				CreateSpatialIndex();			
			}
			catch(ArgumentNullException)
			{
				m_spatialindex = new SpatialIndex[m_DIMX,m_DIMY];
				CreateSpatialIndex();			
			}
			catch
			{
				if (brreader != null)
					brreader.Close();
				return(-3);
			}

			if (brreader != null)
				brreader.Close();
			return(0);
		}	//end of subroutine

		/******* Start of methods to create spatial index ********/

		private static bool IsLV95(double east, double north)
		{
			// The ranges are half-open: east from 2000000 up to but not including 3000000, and
			// north from 1000000 up to but not including 2000000.
			if (east >= 2000000 && east < 3000000 && north >= 1000000 && north < 2000000)
				return true;
			else
				return false;

		}


		/// <summary>
		/// Starts with cells of 10000 units and divides by ten while either LV03 side gives zero
		/// cells. Example: an east span of 348000 gives 35 columns, the last partly beyond the
		/// mesh. The same dimensions serve both frames.
		/// </summary>
		private static void DimensionGrid()
		{
			SIZERECTANGLE = 10000;

			while(true)
			{
				//compute of dimensions
				m_DIMY=(int)Math.Ceiling((CoordExtents.LV03MaxY-CoordExtents.LV03MinY)/SIZERECTANGLE);
				m_DIMX=(int)Math.Ceiling((CoordExtents.LV03MaxX-CoordExtents.LV03MinX)/SIZERECTANGLE);
			
				if (m_DIMY == 0 || m_DIMX == 0)
					SIZERECTANGLE = SIZERECTANGLE / 10;
				else
					break;
			}

		}

		/// <summary>
		/// Converts a position to fractional cell coordinates relative to the LV95 minima; flooring
		/// the result picks the cell.
		/// </summary>
		private static void GridPosLV95(double Y, double X, ref  double Ygrd, ref double Xgrd)
		{
			Ygrd = (Y - CoordExtents.LV95MinY) / SIZERECTANGLE; 
			Xgrd = (X - CoordExtents.LV95MinX) / SIZERECTANGLE;
		}

		private static void GridPosLV03(double Y, double X, ref  double Ygrd, ref double Xgrd)
		{
			Ygrd = (Y - CoordExtents.LV03MinY) / SIZERECTANGLE; 
			Xgrd = (X - CoordExtents.LV03MinX) / SIZERECTANGLE;

		}

		/// <summary>
		/// Builds the triangle's bounding box from its G vertices and converts both corners to cell
		/// units. Example: north from 1205000 to 1218000, with LV95MinX at 1200000 and cells of
		/// 10000, gives minXRect 0.5 and maxXRect 1.8.
		/// </summary>
		private static Rectangle CreateRectangle(Triangle triangle)
		{
			double xMin= Math.Min(triangle.XG1, triangle.XG2);
			double xMax = Math.Max(triangle.XG1, triangle.XG2);
			xMin = Math.Min(triangle.XG3, xMin);
			xMax = Math.Max(triangle.XG3, xMax);

			double yMin = Math.Min(triangle.YG1, triangle.YG2);
			double yMax = Math.Max(triangle.YG1, triangle.YG2);
			yMin = Math.Min(triangle.YG3, yMin);
			yMax = Math.Max(triangle.YG3, yMax);

			GridPosLV95(yMin,xMin,ref m_rectangle.minYRect,ref m_rectangle.minXRect);
			GridPosLV95(yMax,xMax,ref m_rectangle.maxYRect,ref m_rectangle.maxXRect);
			
			return m_rectangle;

		}



		/// <summary>
		/// Tests every triangle against every cell, so the cost grows with m_DIMX times m_DIMY
		/// times NT. A triangle joins cell (i, j) when its box overlaps [i, i+1] on the north axis
		/// and [j, j+1] on the east axis, that is, when one end lies in the interval or the box
		/// spans it. The bounds are inclusive, so a box ending exactly on a cell line lands in both
		/// neighbouring cells.
		/// </summary>
		private static void CreateSpatialIndex()
		{	
			Rectangle rectangle;
			ArrayList bucketlist = new ArrayList();

			for (int i=0; i<m_DIMX; i++)
			{
				for (int j=0; j<m_DIMY; j++)
				{
					for (int k=0; k<NT; k++)
					{
						rectangle=CreateRectangle(m_alltriangle[k]); 
						
						// Example: minXRect 2.3 and maxXRect 4.1 match i = 2 through the minimum,
						// i = 3 by spanning, and i = 4 through the maximum.
						if ((rectangle.maxXRect>=i && rectangle.maxXRect<=(i+1))
							|| (rectangle.minXRect>=i && rectangle.minXRect<=(i+1))
							|| (rectangle.minXRect<=i && rectangle.maxXRect>=(i+1)))
						{

							if ((rectangle.maxYRect >=j && rectangle.maxYRect <=(j+1))
								|| (rectangle.minYRect >=j && rectangle.minYRect <=(j+1))
								|| (rectangle.minYRect <=j && rectangle.maxYRect >=(j+1)))
							{
								bucketlist.Add(k);
							}
						}
					}
					// The list is copied into an exact-size array and then cleared for the next
					// cell.
					m_spatialindex[i,j].indextriangle=new int[bucketlist.Count];
					bucketlist.CopyTo(m_spatialindex[i,j].indextriangle,0);
					bucketlist.Clear();
				}
			}
		}

		/// <summary>
		/// Floors the fractional position and tests the cell's candidates in stored order,
		/// returning the first triangle that holds the point. A position outside the table, such as
		/// one exactly on the maximum edge when the span is a whole number of cells, throws and is
		/// reported as ERRORCODE.
		/// </summary>
		private static int ApproximateSearchLV95(double gridy, double gridx, double Y, double X)
		{
			int indexY = (int) Math.Floor(gridy);
			int indexX = (int) Math.Floor(gridx);
			
			try
			{
				if (m_spatialindex[indexX,indexY].indextriangle == null)
					return ERRORCODE;

				for (int i=0; i<m_spatialindex[indexX,indexY].indextriangle.Length; i++)
				{
					if (FindTriangleLV95(Y, X, m_alltriangle [m_spatialindex[indexX,indexY].indextriangle[i]]))
					{
                        return m_spatialindex[indexX,indexY].indextriangle[i]; //triangleindex
					}
				}
				//not found triangle
				return ERRORCODE;
			}
			catch(Exception)
			{
					return ERRORCODE;
			}

		}

		/// <summary>
		/// Same search as ApproximateSearchLV95 but on the L coordinates. The first match wins, so
		/// for a point on a shared edge the triangle listed earlier in the cell is used.
		/// </summary>
		private static int ApproximateSearchLV03(double gridy, double gridx, double Y, double X)
		{
			int indexY = (int) Math.Floor(gridy);
			int indexX = (int) Math.Floor(gridx);
			
			try
			{
				if (m_spatialindex[indexX,indexY].indextriangle == null)
					return ERRORCODE;

				for (int i=0; i<m_spatialindex[indexX,indexY].indextriangle.Length; i++)
				{
					if (FindTriangleLV03(Y, X, m_alltriangle [m_spatialindex[indexX,indexY].indextriangle[i]]))
					{
                        return m_spatialindex[indexX,indexY].indextriangle[i]; //triangleindex
					}
				}
				//not found triangle
				return ERRORCODE;
			}
			catch(Exception)
			{
				return ERRORCODE;
			}

		}


		/// <summary>
		/// Barycentric interpolation: each L vertex is weighted by the m_surf values from the
		/// preceding FindTriangleLV95 call, so a point at a G vertex maps exactly onto the matching
		/// L vertex.
		/// </summary>
		private static void PerformFineltraLV95toLV03(ref double YP, ref double XP, Triangle triangle)
		{
			double YL1 = triangle.YL1;
			double YL2 = triangle.YL2;
			double YL3 = triangle.YL3;

			double XL1 = triangle.XL1;
			double XL2 = triangle.XL2;
			double XL3 =  triangle.XL3;

			YP = (YL1 * m_surf[0] + YL2 * m_surf[1] + YL3 * m_surf[2])/(m_surf[0] + m_surf[1] + m_surf[2]);
			XP = (XL1 * m_surf[0] + XL2 * m_surf[1] + XL3 * m_surf[2])/(m_surf[0] + m_surf[1] + m_surf[2]);
		}


		/// <summary>
		/// Example: with weights 50, 20 and 30 and G east values 0, 10 and 0, the result is (0·50 +
		/// 10·20 + 0·30) / 100 = 2.
		/// </summary>
		private static void PerformFineltraLV03toLV95(ref double YP, ref double XP, Triangle triangle)
		{
			
			double YG1 = triangle.YG1;
			double YG2 = triangle.YG2;
			double YG3 = triangle.YG3;

			double XG1 = triangle.XG1;
			double XG2 = triangle.XG2;
			double XG3 = triangle.XG3;

			YP = (YG1 * m_surf[0] + YG2 * m_surf[1] + YG3 * m_surf[2])/(m_surf[0] + m_surf[1] + m_surf[2]);
			XP = (XG1 * m_surf[0] + XG2 * m_surf[1] + XG3 * m_surf[2])/(m_surf[0] + m_surf[1] + m_surf[2]);

		}


		/// <summary>
		/// Each m_surf value is twice the signed area of the sub-triangle formed by the point and
		/// the other two vertices; all three being non-negative means the point is inside or on an
		/// edge. Example: vertices (east, north) (0,0), (10,0) and (0,10) with point (2,3) give 50,
		/// 20 and 30, whose sum of 100 is twice the triangle's area. For a triangle stored in the
		/// opposite vertex order the values are non-positive, so the test does not match it.
		/// </summary>
		private static bool FindTriangleLV95(double YP, double XP, Triangle triangle)
		{
			double YG1=triangle.YG1; 		
			double YG2=triangle.YG2;		
			double YG3=triangle.YG3;
			double XG1=triangle.XG1; 		
			double XG2=triangle.XG2;
			double XG3=triangle.XG3;

			m_surf[0] = XP *(YG3-YG2) + XG2 * (YP-YG3) +  XG3 * (YG2-YP);
			m_surf[1] = XP *(YG1 - YG3) + XG3 * (YP - YG1) + XG1 * (YG3 - YP);
			m_surf[2] = XP *(YG2 - YG1) + XG1 * (YP - YG2) + XG2 * (YG1 - YP);

			if( m_surf[0]>=0 && m_surf[1]>=0 && m_surf[2]>=0 )
				return true;
			else
				return false;
		}
		/// <summary>
		/// Same test on the L coordinates; the weights it leaves feed PerformFineltraLV03toLV95.
		/// </summary>
		private static bool FindTriangleLV03(double YP, double XP, Triangle triangle)
		{
			double YL1=triangle.YL1; 		
			double YL2=triangle.YL2;		
			double YL3=triangle.YL3;
			double XL1=triangle.XL1; 		
			double XL2=triangle.XL2;
			double XL3=triangle.XL3;

			m_surf[0] = XP *(YL3-YL2) + XL2 * (YP-YL3) +  XL3 * (YL2-YP);
			m_surf[1] = XP *(YL1 - YL3) + XL3 * (YP - YL1) + XL1 * (YL3 - YP);
			m_surf[2] = XP *(YL2 - YL1) + XL1 * (YP - YL2) + XL2 * (YL1 - YP);

			if( m_surf[0]>=0 && m_surf[1]>=0 && m_surf[2]>=0 )
				return true;
			else
				return false;
		}
		/// <summary>
		/// One parsed point line. The name keeps its 14-character padding, and yearAdd is null when
		/// the year column is blank.
		/// </summary>
		public struct binPoint
		{
			public string name;
			public double e;
			public double n;
			public string yearAdd;
		}

/******* End of methods to create spatial index ********/
	}
}
