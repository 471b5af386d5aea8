/*
 * Converts coordinates between the LV03 and LV95 frames by finding the triangle of a fixed
 * triangulation that contains the point and interpolating inside it. The first ComputeFineltra
 * call reads the triangle table from a binary data file, sets the grid size, and loads or builds a
 * spatial index of triangles per grid cell. All of this lives in static fields shared by every
 * caller. A lookup maps the point to a cell and tests that cell's triangles with three area values
 * kept in m_surf. The matching triangle's other-frame vertices are then averaged with those values
 * as weights. convertAsciiToBinaryBin produces the binary data file from a text triangulation, and
 * buildSpatialIndexFile writes the index file in the layout readSpatialIndexFromFile expects.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace dortavel.geodesy.fineltra
{
	public class CFineltra
	{

		// Bounding rectangle of Switzerland
		private const double MINY = 460000;
		/// <summary>
		/// Y names the east value and X the north value throughout this class, so MINY/MAXY bound
		/// east and MINX/MAXX bound north; these bounds also fix the grid size in DimensionGrid.
		/// </summary>
		private const double MINX = 42000;
		private const double MAXY = 868000; 
		private const double MAXX = 322000;
		//

		private const int    ERRORCODE    = 999999;
		/// <summary>
		/// The fallback in ComputeFineltra moves a point between frames by these offsets alone, and
		/// the LV95 bounds and grid origin are the LV03 ones plus them.
		/// </summary>
		private const double EASTFALSING  = 2000000;
		private const double NORTHFALSING = 1000000;
	
		/// <summary>
		/// Triangle table of NT entries filled by ReadInputFineltra; the spatial index stores
		/// positions in this array, so the index must come from the same table.
		/// </summary>
		private static Triangle[] m_alltriangle;
        /// <summary>
        /// Indexed [north cell, east cell]; each entry lists the triangles whose LV95 bounding box
        /// touches that cell, in ascending triangle order.
        /// </summary>
        private static SpatialIndex[,] m_spatialindex;
        /// <summary>
        /// Scratch value written by CreateRectangle; ComputeFineltra resets it on every call.
        /// </summary>
        private static Rectangle m_rectangle;
        /// <summary>
        /// Set only after triangles and index are both loaded; any earlier error return leaves it
        /// false, so the next ComputeFineltra call tries the whole load again.
        /// </summary>
        private static bool m_FileAlreadyRead = false;

		/// <summary>
		/// Three area values left by the last FindTriangle call and read by the Perform methods as
		/// weights; the Perform call must follow the successful test of the same triangle with no
		/// other test in between.
		/// </summary>
		private static double[] m_surf;
		private static bool m_IsLV95;
		
		/// <summary>
		/// Grid size in cells along east (m_DIMY) and north (m_DIMX), set by DimensionGrid;
		/// readSpatialIndexFromFile rejects an index file with other sizes.
		/// </summary>
		private static int m_DIMY = 0;
		private static int m_DIMX = 0;

		/// <summary>
		/// Triangle count read from the data file.
		/// </summary>
		private static int NT;
		/// <summary>
		/// Cell edge length in coordinate units, set by DimensionGrid.
		/// </summary>
		private static double SIZERECTANGLE = 0;

		/// <summary>
		/// 0 after an LV03 input, 1 after an LV95 input, -1 after an invalid flag; load errors
		/// leave the previous value.
		/// </summary>
		public static int lastInputFrame = -1;
		public static bool checkLVExtents = true;

		//--constructor
		public CFineltra() {
		}

		// Performs the interpolation and returns whether it has been done.
		public int computeFineltra(ref double east, ref double nord, int flag) {
			// Loads data through the folder path (throughCOM true); the choice only matters for
			// the first load, since later calls reuse the loaded tables.
			return CFineltra.ComputeFineltra(ref east, ref nord, flag, true);
		}

		/// <summary>
		/// Loads data from the embedded resources first, falling back to the data folder.
		/// </summary>
		public static int ComputeFineltra(ref double east, ref double nord, int flag) {
			return CFineltra.ComputeFineltra(ref east, ref nord, flag, false);
		}
		
		/// <summary>
		/// Returns 1 after interpolation, -1 when the point is outside the frame's rectangle or in
		/// no triangle, -2 or -3 when loading fails, and -4 for a flag other than 0 or 1. east and
		/// nord change in place for 1 and -1, and stay as given for -4 and load errors.
		/// </summary>
		private static int ComputeFineltra(ref double east, ref double nord, int flag, bool throughCOM) {
			int    code=-1;
			double ygrd=0;
			double xgrd=0;

			m_rectangle=new Rectangle();
			
			// DimensionGrid must run before readSpatialIndexBin, which compares the file's sizes
			// with m_DIMX and m_DIMY or builds the index from m_alltriangle.
			if (!m_FileAlreadyRead) { 
				int result = ReadInputFineltra(throughCOM);
				if (result  == -2) // FileNotFoundException
					return -2;
				else if (result == -3) // some other exception
					return -3;
				
				DimensionGrid();
				result = readSpatialIndexBin(throughCOM); // reads an already created spatial index file
				if (result < 0) 
					return result;
			
				// m_surf is allocated only here, so search and interpolation can run only after a
				// successful load.
				m_surf = new double[3];
				m_FileAlreadyRead = true;
			}
			
			if (flag == 0) {
				m_IsLV95 = false;
			}
			else if (flag == 1) {
				m_IsLV95 = true;
			}
			else {
				lastInputFrame = -1;
				return -4; // indicates that the coordinate frame (LV03/LV95) has not been specified as wanted
			}
			

			// Example: flag 1 with east 2900000, north 1200000 fails CheckBorderLV95 (east above
			// 2868000) and returns -1 with 900000, 200000, shifted only.
			if (m_IsLV95) { //input east north as LV95 
				if (CheckBorderLV95(east, nord)) {
					lastInputFrame = 1;
					GridPosLV95(east ,nord, out ygrd, out xgrd);

					code=ApproximateSearchLV95(ygrd, xgrd, east ,nord);
					if (code != ERRORCODE) {
						PerformFineltraLV95toLV03(ref east, ref nord, m_alltriangle[code]);
						return 1;
					}
					
					// In no triangle, the point is shifted by the falsing constants alone and -1
					// signals that no interpolation was done.
					east = east- EASTFALSING;
					nord= nord- NORTHFALSING;
					return -1;
				}

				lastInputFrame = 1;
				east = east - EASTFALSING;
				nord = nord - NORTHFALSING;
				return -1;
	  		}
	
			else {
				// Example: 600000, 200000 passes the border test; GridPosLV03 gives ygrd 14 and
				// xgrd 15.8, so the search looks in cell [15,14].
				if (CheckBorderLV03(east, nord)) {
					lastInputFrame = 0;
					GridPosLV03(east, nord, out ygrd, out xgrd); 

					code=ApproximateSearchLV03(ygrd, xgrd, east ,nord);
					if (code != ERRORCODE) {
						PerformFineltraLV03toLV95(ref east, ref nord, m_alltriangle[code]);
						return 1;
					}

					east = east + EASTFALSING;
					nord = nord + NORTHFALSING;
		 			return -1;
				}

				lastInputFrame = 0;
				east = east + EASTFALSING;
				nord = nord + NORTHFALSING;
		 		return -1;				
			}

		}		
		
		/// <summary>
		/// ReadInputFineltra falls back to the data folder only when this throws, while
		/// readSpatialIndexBin also falls back on a null result.
		/// </summary>
		private static Stream getEmbeddedResource(string filename)
		{
		    return dortavel.geodesy.resources.binaries.getEmbeddedResource(filename);
		}
		
		// Input is obtained by reading the binary file (CHENyx06.bin)
		private static int ReadInputFineltra(bool throughCOM) {
			Stream binaryData = null;
			
			try {
			    // The folder is reframeLib.datasetsDir or, when that is null, a fixed subfolder of
			    // ProgramFiles; an unset ProgramFiles variable throws inside the try and ends in
			    // -3.
			    if (throughCOM) {
			        #region throughCOM
					string file;
					file = dortavel.geodesy.reframe.reframeLib.datasetsDir;
					if (file == null) {
					    file = System.Environment.GetEnvironmentVariable("ProgramFiles");
					    if(!file.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
					        file += System.IO.Path.DirectorySeparatorChar;
					    file += "dortavel\\GeoSoftware\\Data\\";
					}
			        file += "CHENyx06.bin";
			        binaryData = new FileStream(file, System.IO.FileMode.Open, FileAccess.Read, FileShare.Read);
			        #endregion
			    }
			    else {
		             // The embedded resource is tried first, and the folder lookup runs only if
		             // that call throws.
		             try {
					    binaryData = getEmbeddedResource("CHENyx06.bin");
					 }
					 catch {
					    string file;
					    file = dortavel.geodesy.reframe.reframeLib.datasetsDir;
					    if (file == null) {
					        file = System.Environment.GetEnvironmentVariable("ProgramFiles");
					        if(!file.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
					            file += System.IO.Path.DirectorySeparatorChar;
					        file += "dortavel\\GeoSoftware\\Data\\";
					    }
			            file += "CHENyx06.bin";
			            binaryData = new FileStream(file, System.IO.FileMode.Open, FileAccess.Read, FileShare.Read);
					 }
			    }
			}
			catch(FileNotFoundException e) {
			    Console.WriteLine(e.ToString());
				return -2;
			}
			catch {
			    return -3;
			}
			         
			// A resource call that returns null without throwing ends in -3; otherwise the stream
			// is parsed and closed here.
			if (null != binaryData)
			{
			    int retVal = ReadInputFineltra(binaryData);
			    binaryData.Close();
			    return retVal;
			}

			return -3;
		}
		
		/// <summary>
		/// Expects an 80-character line starting with "COMPILED FILE", three skipped 80-character
		/// lines, an Int32 count, per triangle 6+14+14+14 characters and two skipped Int32, then
		/// all LV03 vertex pairs, then all LV95 ones. Each pair is east then north as doubles.
		/// Returns 0, -2 for a wrong first line, or -3 on any read error such as a stream that ends
		/// early.
		/// </summary>
		private static int ReadInputFineltra(Stream fs) {
			char[]      cChar;
			BinaryReader br = null;

			try {
				br = new BinaryReader(fs, Encoding.ASCII);

				cChar= br.ReadChars(80);
				String strFirst = new String(cChar);				
				if (strFirst.Substring(0,13) != "COMPILED FILE") {
					return -2;
				}
			 
				cChar= br.ReadChars(80);
			
				cChar= br.ReadChars(80);

				cChar= br.ReadChars(80);

				NT = br.ReadInt32();
				// Triangle is a struct, so the array elements exist at once and are filled field
				// by field.
				m_alltriangle = new Triangle[NT];
			
				for (int j = 0; j < NT; j++) {
					cChar= br.ReadChars(6);
					m_alltriangle[j].TIN = new String(cChar);

					cChar= br.ReadChars(14);
					m_alltriangle[j].T1 = new String(cChar);
				
					cChar= br.ReadChars(14);
					m_alltriangle[j].T2 = new String(cChar);
				
					cChar= br.ReadChars(14);
					m_alltriangle[j].T3 = new String(cChar);
				
					// These are the start and end years written by convertAsciiToBinaryBin; they
					// are read and discarded.
					br.ReadInt32();
					br.ReadInt32();
				}
			
				// First block: the vertices FindTriangleLV03 tests against and
				// PerformFineltraLV95toLV03 outputs.
				for (int j = 0; j < NT; j++) {					
					m_alltriangle[j].YL1 = br.ReadDouble();
					m_alltriangle[j].XL1 = br.ReadDouble();
					
					m_alltriangle[j].YL2 = br.ReadDouble();
					m_alltriangle[j].XL2 = br.ReadDouble();
					
					m_alltriangle[j].YL3 = br.ReadDouble();
					m_alltriangle[j].XL3 = br.ReadDouble();
				}

				// Second block: used by FindTriangleLV95, CreateSpatialIndex and
				// PerformFineltraLV03toLV95.
				for (int j = 0; j < NT; j++) {
					m_alltriangle[j].YG1 = br.ReadDouble();
					m_alltriangle[j].XG1 = br.ReadDouble();
					
					m_alltriangle[j].YG2 = br.ReadDouble();
					m_alltriangle[j].XG2 = br.ReadDouble();
					
					m_alltriangle[j].YG3 = br.ReadDouble();
					m_alltriangle[j].XG3 = br.ReadDouble();
				}
			}
			
			catch(FileNotFoundException e) {
			    Console.WriteLine(e.ToString());
				return -2;
			}
			catch {
				return -3;
			}

			//--to avoid resource leaks, the BinaryReader is closed in a finally-block event
			//if an exception occurs
			finally {
			    // Closing the BinaryReader also closes the stream passed in.
			    if (null != br)
			        br.Close();
			}
        
			return 0;
		}

        /// <a name="#convertAsciiToBinaryBin"/>
        /// <summary>
        /// Convert an Ascii grid file to its binary representation <i>(since v1.2.2)</i>
        /// </summary>
        /// <param name="asciiFile">Ascii File to convert</param>
        /// <param name="binFile">Destination file name</param>
        /// <returns>
        ///		0 if no error;<br/>
        ///     -1 if an exception occurs while reading ascii file ;
        ///     -4 if an exception occurs while open/write in bin file ;
        ///     -3 if an exception occurs ;
		///		othewise:	<br/>
		///     <p>
		///     -2 if ascii source file is not from FineltraGUI (maybe structure has changed).
		///     </p>
        /// </returns>
        public static int convertAsciiToBinaryBin( string asciiFile, string binFile)
		{
            System.IO.FileStream ascii = null, bin=null;
			System.IO.StreamReader sr=null;
            System.IO.BinaryWriter bw=null;
			UTF8Encoding u8e = new UTF8Encoding(false);
			
			// The files are opened in separate try blocks, so a read failure gives -1 and a write
			// failure gives -4, the latter after closing the input.
			try { 
				ascii = new System.IO.FileStream( asciiFile, System.IO.FileMode.Open, System.IO.FileAccess.Read);
				sr = new System.IO.StreamReader( ascii, u8e);

			} catch( System.Exception ) {
				return -1;
			}
			try { 
				bin = new System.IO.FileStream( binFile , System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite);
				bw = new System.IO.BinaryWriter( bin, u8e);

			} catch( System.Exception ) {
				sr.Close();
				ascii.Close();
				return -4;
			}

			byte[] bufo;
			string buf;
			UTF8Encoding enc = new UTF8Encoding();
			// Writes the 80-byte first line whose first 13 characters ReadInputFineltra checks.
			bufo=enc.GetBytes ( "COMPILED FILE" + new string(' ',67) );
			bw.Write(bufo);

			for (int i=0; i<3; i++) {
				buf=sr.ReadLine().PadRight(80,' ').Substring(0,80);
				// Only the third line is checked; all three are copied, padded or cut to 80
				// characters and written as 80 ASCII bytes, as the reader takes them.
				if ( i==2 && buf.Substring(0,30).ToUpper() != "DREIECKSVERMASCHUNGSDEFINITION") {
					sr.Close();
					ascii.Close();
					bw.Close();
					bin.Close();
					return -2;
				}
				
				bw.Write(Encoding.ASCII.GetBytes ( buf ));
			}
			
			// Check all triangles to remove expired name
			ArrayList lTria = new ArrayList();
			// Triangle lines run up to one starting with -999. The name takes 6 characters, three
			// vertex names of 14 start at 7, 22 and 37, and the start and end years sit at 52 and
			// 57; padding to 67 keeps every Substring in range.
			int lTriaCount = 0;
			while( true ) {
				buf=sr.ReadLine().PadRight(67,' ');
				if ( buf.Substring(0,4) == "-999" ) break;

				// A triangle with an end year is kept only if that year is later than the current
				// one, so a triangle ending this year is dropped; one with a blank end year is
				// always kept.
				if ( buf.Substring(57,4).Trim() != "" ) {
					int limit = System.Convert.ToInt32(buf.Substring(57,4).Trim());
					System.DateTime dateneu = DateTime.Now;
					if ( limit > dateneu.Year ) {
						lTria.Add( buf );
						lTriaCount ++;
					}
				} else {
					lTria.Add( buf );
					lTriaCount ++;
				}
			}
		
			// The count covers kept triangles only, and the same lTria list drives the name
			// records and both coordinate blocks, so all three stay in one order.
			bw.Write( lTriaCount );
			foreach( string lTriaLine in lTria ) {
				string TIN = lTriaLine.Substring(0,6);
				string T1 = lTriaLine.Substring(7,14);
				string T2 = lTriaLine.Substring(22,14);
				string T3 = lTriaLine.Substring(37,14);
				string start = lTriaLine.Substring(52,4).Trim();
				string end = lTriaLine.Substring(57,4).Trim();

				bw.Write( enc.GetBytes(TIN) );		
				bw.Write( enc.GetBytes(T1) );
				bw.Write( enc.GetBytes(T2) );
				bw.Write( enc.GetBytes(T3) );
				// A blank year is written as Convert.ToInt32 of a null string, which is 0; the
				// reader skips both values.
				if ( start != "" ) bw.Write( System.Convert.ToInt32( start ) );
				else bw.Write( System.Convert.ToInt32( (String)null ) );
				if ( end != "" ) bw.Write( System.Convert.ToInt32( end ) );
				else bw.Write( System.Convert.ToInt32( (String)null ) );

			}
			
			// Each point list must follow a line starting with "$$PK"; anything else returns -2
			// after closing all four streams.
			buf=sr.ReadLine().PadRight(4,' ');
			if ( buf.Substring(0,4) != "$$PK" ) {
				sr.Close();
				ascii.Close();
				bw.Close();
				bin.Close();
				return -2;
			}
			
			// Keys are the raw 14-character name fields, spaces included, so they match the vertex
			// fields cut from the triangle lines exactly.
			Hashtable hshLV03 = new Hashtable();
			// binPoint is a struct, so each Hashtable.Add or assignment stores a boxed copy and
			// reusing pt does not alter stored points.
			binPoint pt = new binPoint();
			while ( true ) {
				// Point columns: 14-character name, east at 15 and north at 27 (12 characters
				// each), year at 40; the list ends at a line starting with -999.
				buf=sr.ReadLine().PadRight(44,' ');
				if ( buf.Substring(0,4) == "-999" ) break;				
	
				pt.name = buf.Substring(0,14);
				// Parsed with the invariant number format, whatever the machine's culture.
				pt.e = System.Convert.ToDouble(buf.Substring(15,12), System.Globalization.CultureInfo.InvariantCulture);
				pt.n = System.Convert.ToDouble(buf.Substring(27,12), System.Globalization.CultureInfo.InvariantCulture);
				pt.yearAdd = buf.Substring(40,4).Trim();
				if ( pt.yearAdd == "" ) pt.yearAdd = null;
				// For a duplicate name the entry with the greater year stays, a missing year
				// counting as 0; on equal years the first entry stays.
				try {
					hshLV03.Add( pt.name, pt);
				} catch( ArgumentException ) { 
					binPoint o = (binPoint) hshLV03[pt.name];
					if ( System.Convert.ToInt32( pt.yearAdd ) > System.Convert.ToInt32( o.yearAdd ) ){
						hshLV03[pt.name] = pt;
					}
				}
			}
					
			buf=sr.ReadLine().PadRight(4,' ');
			if ( buf.Substring(0,4) != "$$PK" ) {
				sr.Close();
				ascii.Close();
				bw.Close();
				bin.Close();
				return -2;
			}

			Hashtable hshLV95 = new Hashtable();
			
			// The LV95 point list runs to the end of the file; there is no terminator line, and
			// blank lines are skipped.
			while ( sr.Peek() > 0 ) {
				buf=sr.ReadLine().PadRight(44,' ');
				if ( buf.Trim() == "" ) continue;
				pt.name = buf.Substring(0,14);
				pt.e = System.Convert.ToDouble(buf.Substring(15,12), System.Globalization.CultureInfo.InvariantCulture);
				pt.n = System.Convert.ToDouble(buf.Substring(27,12), System.Globalization.CultureInfo.InvariantCulture);
				pt.yearAdd = buf.Substring(40,4).Trim();
				if ( pt.yearAdd == "" ) pt.yearAdd = null;
				try {
					hshLV95.Add( pt.name, pt);
				} catch( ArgumentException ) { 
					binPoint o = (binPoint) hshLV95[pt.name];
					if ( System.Convert.ToInt32( pt.yearAdd ) > System.Convert.ToInt32( o.yearAdd ) ){
						hshLV95[pt.name] = pt;
					}
				}
			}
					
			// Each kept triangle's three vertices are looked up by name and written as east and
			// north doubles, all LV03 triples first and then all LV95 ones, matching the YL/XL and
			// YG/XG reads. A name missing from a list makes the cast of null throw, returning -3.
			try {
				foreach( string lTriaLine in lTria ) {
					string T1 = lTriaLine.Substring(7,14);
					string T2 = lTriaLine.Substring(22,14);
					string T3 = lTriaLine.Substring(37,14);
		
					binPoint H1 = (binPoint)hshLV03[T1];
					binPoint H2 = (binPoint)hshLV03[T2];
					binPoint H3 = (binPoint)hshLV03[T3];

					bw.Write( 	H1.e);
					bw.Write( 	H1.n);
					bw.Write( 	H2.e);
					bw.Write( 	H2.n);
					bw.Write( 	H3.e);
					bw.Write( 	H3.n);
				}
				foreach( string lTriaLine in lTria ) {
					string T1 = lTriaLine.Substring(7,14);
					string T2 = lTriaLine.Substring(22,14);
					string T3 = lTriaLine.Substring(37,14);
		
					binPoint H95_1 = (binPoint)hshLV95[T1];
					binPoint H95_2 = (binPoint)hshLV95[T2];
					binPoint H95_3 = (binPoint)hshLV95[T3];
							
					bw.Write( H95_1.e  );
					bw.Write( H95_1.n  );
					bw.Write( H95_2.e  );
					bw.Write( H95_2.n  );
					bw.Write( H95_3.e  );
					bw.Write( H95_3.n  );

				}

				} catch( System.Exception ) {
				sr.Close();
				ascii.Close();
				bw.Close();
				bin.Close();
				return -3;
			}

			sr.Close();
			ascii.Close();
			bw.Close();
			bin.Close();
			return 0;
		}

        /// <a name="#buildINdexFile_path"/>
        /// <summary>
        /// Build spatial index files 
        /// </summary>
        /// <param name="output">File in which spatial index data will be saved</param>
        /// <returns>
        ///  <p>true if conversion is ok;</p><p>false otherwise.</p>
        /// </returns>
        public static bool buildSpatialIndexFile(String output)
        {
            // Replaces the shared triangle table used by ComputeFineltra, and
            // writeSpatialIndexToFile replaces the in-memory index as well.
            int result = ReadInputFineltra(false); // False = no COM

            if (result == -2 || result == -3)
                return false;
            else
                return writeSpatialIndexToFile(output);
        }


        /// <a name="#buildINdexFile_Stream"/>
        /// <summary>
        /// Build spatial index files 
        /// </summary>
        /// <param name="input">Transformation data file with a binary structure</param>
        /// <param name="output">File in which spatial index data will be saved</param>
        /// <returns>
        ///  <p>true if conversion is ok;</p><p>false otherwise.</p>
        /// </returns>
        public static bool buildSpatialIndexFile(String input, String output)
        {             
            try
            {
                using (FileStream fs = new FileStream(input, FileMode.Open, FileAccess.Read))
                {

                    // The triangles read from input replace the shared table; a wrong first line
                    // (-2) or a read error (-3) gives false, as does any exception opening the
                    // file.
                    int result = ReadInputFineltra(fs);

                    if (result == -2 || result == -3)
                        return false;
                    else
                        return writeSpatialIndexToFile(output);

                }
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// Writes the two sizes, then for each north cell i and each east cell j within it a length
        /// followed by that many triangle indices, the order readSpatialIndexFromFile reads.
        /// </summary>
        private static bool writeSpatialIndexToFile(String outputfile) {
            DimensionGrid();
            m_spatialindex = new SpatialIndex[m_DIMX, m_DIMY];
            CreateSpatialIndex();
            FileStream fs = null;
            BinaryWriter bw = null;
            try  {
        
            	fs = new FileStream(outputfile, FileMode.Create);
                bw = new BinaryWriter(fs, Encoding.ASCII);
                bw.Write(m_DIMX);
                bw.Write(m_DIMY);
                            for (int i = 0; i < m_DIMX; i++) {
                				for (int j = 0; j < m_DIMY; j++) {
                    				bw.Write(m_spatialindex[i, j].indextriangle.Length); 
                    				for (int k = 0; k < m_spatialindex[i, j].indextriangle.Length; k++)
                    				    bw.Write(m_spatialindex[i, j].indextriangle[k]);
                				}
            		    }
            }
            catch (Exception)
            {
                if (null != bw)
                    bw.Close();
                if (null != fs)
                    fs.Close();
                return false;
            }
            bw.Close();
            fs.Close();

            return true;
        }


		/// <summary>
		/// Returns 0 with the index loaded or built, or -3.
		/// </summary>
		private static int readSpatialIndexBin(bool throughCOM)
		{
			Stream binaryData = null;
			
			try {
			    if (throughCOM) {
			        #region throughCOM
					string file;
					file = dortavel.geodesy.reframe.reframeLib.datasetsDir;
					if (file == null) {
					    file = System.Environment.GetEnvironmentVariable("ProgramFiles");
					    if(!file.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
					        file += System.IO.Path.DirectorySeparatorChar;
					    file += "dortavel\\GeoSoftware\\Data\\";
					}
			        file += "CHENyx06_sidx.bin";
			        binaryData = new FileStream(file, System.IO.FileMode.Open, FileAccess.Read);
			        #endregion
			    }
			    else {
		             try {
					    binaryData = getEmbeddedResource("CHENyx06_sidx.bin");
					 }
					 catch {
					 }
					 if (binaryData == null) {
					    string file;
					    file = dortavel.geodesy.reframe.reframeLib.datasetsDir;
					    if (file == null) {
					        file = System.Environment.GetEnvironmentVariable("ProgramFiles");
					        if(!file.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
					            file += System.IO.Path.DirectorySeparatorChar;
					        file += "dortavel\\GeoSoftware\\Data\\";
					    }
			            file += "CHENyx06_sidx.bin";
			            binaryData = new FileStream(file, System.IO.FileMode.Open, FileAccess.Read);
					 }
			    }
			}
			catch(FileNotFoundException)
			{
				// With no index file the index is built from the triangles; binaryData stays null
				// and the call below still runs.
				m_spatialindex = new SpatialIndex[m_DIMX, m_DIMY];
				CreateSpatialIndex();
			}
			catch(ArgumentNullException)
			{
				m_spatialindex = new SpatialIndex[m_DIMX, m_DIMY];
				CreateSpatialIndex();
			}
			catch
			{
			    if (null != binaryData)
			        binaryData.Close();
				return -3;
			}
			// For a null stream the BinaryReader constructor throws ArgumentNullException, whose
			// handler there builds the index and returns 0.
			int retVal = readSpatialIndexFromFile(binaryData);
			if (null != binaryData)
			    binaryData.Close();
			return retVal;
		}

		private static int readSpatialIndexFromFile(Stream fs) {
			BinaryReader br = null;

			try {
				br = new BinaryReader(fs, Encoding.ASCII);

				int dimx = br.ReadInt32();
				int dimy = br.ReadInt32();			

   				// Sizes other than those DimensionGrid set return -3 without building anything;
   				// the indices read are used as given, so the file must match the loaded triangle
   				// table.
   				if (dimx == m_DIMX && dimy == m_DIMY) {
    
        			int length;
        			int[] index;
            		
            		m_spatialindex = new SpatialIndex[m_DIMX, m_DIMY] ;
            		
					for (int i = 0; i < m_DIMX; i++) {
						for (int j = 0; j < m_DIMY; j++) {
            			
            				length = br.ReadInt32();
            				index = new int[length];
            		
            				for (int k = 0; k < length; k++) {
                            	index[k] = br.ReadInt32();
                            }
                        	
                        	m_spatialindex[i, j].indextriangle = index;
                        	
    					}
					}
      			}
      			else {
      				return -3;
      			}
			}
            catch (FileNotFoundException) {
				m_spatialindex = new SpatialIndex[m_DIMX, m_DIMY];
				CreateSpatialIndex();
			}
			catch(ArgumentNullException) {
				m_spatialindex = new SpatialIndex[m_DIMX, m_DIMY];
				CreateSpatialIndex();
			}
			catch {
				return -3;
			}

			//--to avoid resource leaks, the BinaryReader is closed in a finally-block event
			//if an exception occurs
			finally {
				if (null != br)
					br.Close();
			}

			return 0;		
		}
		
		/// <summary>
		/// True for east in [2000000, 3000000) and north in [1000000, 2000000); the north upper
		/// bound reuses EASTFALSING.
		/// </summary>
		private static bool IsLV95(double east, double nord) { 
			if (east>=EASTFALSING && east< 3000000 && nord>=NORTHFALSING && nord<EASTFALSING)
				return true;
			
			return false;
		}

		// evaluates the Rectangle the minimum-maximum values
		private static void DimensionGrid() {   
			
			// Starts with 10000-unit cells and divides by 10 only while a dimension is zero. The
			// bounds give m_DIMY = ceil(408000/10000) = 41 and m_DIMX = ceil(280000/10000) = 28,
			// so the loop ends after one pass.
			SIZERECTANGLE=10000;

			while (true) { 
				m_DIMY=(int)System.Math.Ceiling((MAXY-MINY)/SIZERECTANGLE);
				m_DIMX=(int)System.Math.Ceiling((MAXX-MINX)/SIZERECTANGLE);	
				if (m_DIMY != 0 && m_DIMX != 0)
					break;

				SIZERECTANGLE= SIZERECTANGLE/10;
			}
		}
		
		/// <summary>
		/// The origin is the LV03 minimum plus the falsing constants, so an LV95 point and the LV03
		/// point shifted by those constants land in the same cell. Example: east 2600000 gives
		/// (2600000-2460000)/10000 = 14.
		/// </summary>
		private static void GridPosLV95(double Y, double X, out double Ygrd, out double Xgrd) {
 			
			const double MaxLowX=1042000;
			const double MaxLowY=2460000;
			
			Ygrd=(Y-MaxLowY)/SIZERECTANGLE;
            Xgrd=(X-MaxLowX)/SIZERECTANGLE;
			
 	    }	
 	    
		/// <summary>
		/// The result indexes the grid built from LV95 vertices, which lines up because of the
		/// shared offsets.
		/// </summary>
		private static void GridPosLV03 (double Y, double X, out double  Ygrd, out double Xgrd) {		

			Ygrd=(Y-MINY)/SIZERECTANGLE;
            Xgrd=(X-MINX)/SIZERECTANGLE;

 	    }		
 	    
		public static bool CheckBorderLV03(double Y,double X) {
			if (Y>=MINY && X>=MINX && Y<=MAXY && X<=MAXX)
				return true;
			return false;				

		}

		/// <summary>
		/// The CheckBorderLV03 rectangle moved by 600000 in Y and 200000 in X, e.g. -140000 =
		/// 460000 - 600000 and 122000 = 322000 - 200000.
		/// </summary>
		public static bool CheckBorderLV03ZI(double Y,double X) {
			if (Y>=-140000 && X>=-158000 && Y<=268000 && X<=122000)
				return true;

			return false;
		}
		
		/// <summary>
		/// The LV03 rectangle plus the falsing constants, inclusive on all sides.
		/// </summary>
		public static bool CheckBorderLV95(double Y,double X){
			const double MaxLowY=2460000;
			const double MaxLowX=1042000;
			const double MaxHighY=2868000;
			const double MaxHighX=1322000;
			
			if (Y>=MaxLowY && X>=MaxLowX && Y<=MaxHighY && X<=MaxHighX )
				return true;
			return false;				
		}

		// compute the Rectangle of the triangle
		private static Rectangle CreateRectangle(Triangle triangle) {
			
			// Bounding box of the LV95 vertices in fractional cell units; the result is a copy of
			// m_rectangle, which each call overwrites.
			double minX;
			double maxX;
			double minY;
			double maxY;
			
			minX=System.Math.Min(triangle.XG1,triangle.XG2);
			maxX=System.Math.Max(triangle.XG1,triangle.XG2);
			minX=System.Math.Min(triangle.XG3,minX);
			maxX=System.Math.Max(triangle.XG3, maxX);

			minY=System.Math.Min(triangle.YG1,triangle.YG2);
			maxY=System.Math.Max(triangle.YG1,triangle.YG2);
			minY=System.Math.Min(triangle.YG3,minY);
			maxY=System.Math.Max(triangle.YG3, maxY);

			GridPosLV95(minY, minX, out m_rectangle.minYRect, out m_rectangle.minXRect);
        	GridPosLV95(maxY, maxX, out m_rectangle.maxYRect, out m_rectangle.maxXRect);
				
			return  m_rectangle;
		}

		// creates the Grid of triangles that lay in every cell
		private static void CreateSpatialIndex() {
			
			Rectangle rectImage;

			ArrayList arraytriangles=new ArrayList();
			
			// Every triangle's box is tested for every cell, DIMX·DIMY·NT computations in all. A
			// box meets cell i when its min or max lies in [i, i+1] or it spans the cell, touching
			// edges included. Example: minXRect 14.3 and maxXRect 15.2 meet cells 14 and 15 but
			// not 13.
			for (int i= 0; i <m_DIMX; i++) {
				for (int j=0; j <m_DIMY; j++) {
					for (int t=0; t <NT; t++) {
					
						rectImage=CreateRectangle (m_alltriangle[t]);

						if ( (rectImage.maxXRect >= i && rectImage.maxXRect <=(i+1)) || (rectImage.minXRect >= i && rectImage.minXRect <=(i+1)) ||
						   (rectImage.minXRect <= i && rectImage.maxXRect>=(i+1)) ) {

							if ( (rectImage.maxYRect >= j && rectImage.maxYRect <=(j+1)) || (rectImage.minYRect >= j && rectImage.minYRect <=(j+1)) ||
							   (rectImage.minYRect <= j && rectImage.maxYRect>=(j+1)) ) {
						 	
							arraytriangles.Add(t);
							}

						}
					}
					
				    // The indices stay in ascending order, so the search tests lower-numbered
				    // triangles first; the list is cleared for the next cell.
				    m_spatialindex[i,j].indextriangle = new Int32[arraytriangles.Count];
					arraytriangles.CopyTo(m_spatialindex[i,j].indextriangle, 0);
					arraytriangles.Clear();
				}
			}	
		}

		// finds the triangle that X,Y belongs to (for LV95 Frame):
		// first: finds in which cell X,Y belongs to.
		// second: finds the triangle within the next loop

		private static int ApproximateSearchLV95(double gridy, double gridx, double Y,double X){

			// A cell outside the grid throws IndexOutOfRangeException, caught below as ERRORCODE;
			// e.g. north 1322000 passes CheckBorderLV95 but gives indexX 28 with columns 0 to 27.
			int indexY=(int)System.Math.Floor(gridy);
			int indexX=(int)System.Math.Floor(gridx);

			try {
				if( m_spatialindex[indexX,indexY].indextriangle == null) {
					return ERRORCODE;
				}
				else {
					// The first containing triangle wins, and that FindTriangleLV95 call leaves
					// its weights in m_surf for PerformFineltraLV95toLV03.
					for (int i=0; i < m_spatialindex[indexX,indexY].indextriangle.Length;i++) {
						
						if (FindTriangleLV95(Y, X,m_alltriangle[m_spatialindex[indexX,indexY].indextriangle[i]])){
							return m_spatialindex[indexX,indexY].indextriangle[i];
						}
					}
				}
				return ERRORCODE;
			}
			catch (System.Exception) {
				return ERRORCODE;
			}
		}

		// finds the triangle that X,Y belongs to (for LV03 Frame):
		// first: finds in which cell X,Y belongs to.
		// second: finds the triangle within the next loop
		private static int ApproximateSearchLV03(double gridy, double gridx, double Y,double X) {
			
			// Same flow as the LV95 search, but the point is tested against the LV03 vertices.
			int indexY=(int)System.Math.Floor(gridy);
			int indexX=(int)System.Math.Floor(gridx);

			try {
				if( m_spatialindex[indexX,indexY].indextriangle == null)
				{
					return ERRORCODE;
				}
				else {
					for (int i=0; i < m_spatialindex[indexX,indexY].indextriangle.Length;i++)
					{
						
						if (FindTriangleLV03(Y, X,m_alltriangle[m_spatialindex[indexX,indexY].indextriangle[i]]))
						{
							return m_spatialindex[indexX,indexY].indextriangle[i];
						}
					}
				}
				return ERRORCODE;
			}
			catch (System.Exception) {
				return ERRORCODE;
			}
		}

		// performs the interpolation of the found triangle from LV95 to LV03  
		private static void PerformFineltraLV95toLV03(ref double YP, ref double XP,Triangle triangle) {
						
			// The LV03 vertices are averaged with weights computed on the LV95 vertices. At vertex
			// 1 only m_surf[0] is nonzero, so the result is that vertex's LV03 position; at the
			// centroid the three weights are equal.
			double YL1=triangle.YL1, YL2=triangle.YL2, YL3=triangle.YL3;
			double XL1=triangle.XL1, XL2=triangle.XL2, XL3=triangle.XL3;
		
			YP=(YL1*m_surf[0]+YL2*m_surf[1]+YL3*m_surf[2])/(m_surf[0]+m_surf[1]+m_surf[2]);
			XP=(XL1*m_surf[0]+XL2*m_surf[1]+XL3*m_surf[2])/(m_surf[0]+m_surf[1]+m_surf[2]);
			
		}

		// performs the interpolation of the found triangle from LV03 to LV95 
		private static void PerformFineltraLV03toLV95(ref double YP, ref double XP,Triangle triangle) {
						
			// LV95 vertices weighted by the values FindTriangleLV03 computed on the LV03 vertices.
			double YG1=triangle.YG1, YG2=triangle.YG2, YG3=triangle.YG3;
			double XG1=triangle.XG1, XG2=triangle.XG2, XG3=triangle.XG3;
			
			YP=(YG1*m_surf[0]+YG2*m_surf[1]+YG3*m_surf[2])/(m_surf[0]+m_surf[1]+m_surf[2]);
			XP=(XG1*m_surf[0]+XG2*m_surf[1]+XG3*m_surf[2])/(m_surf[0]+m_surf[1]+m_surf[2]);
			
		}

		// checks if YP,XP lies in the traingle LV95 
		private static bool FindTriangleLV95(double YP, double XP, Triangle triangle) {
				
			// Each value is twice the signed area of the point with two vertices, m_surf[0] using
			// vertices 2 and 3; their sum is twice the triangle's area. No negative value means
			// inside, so points on an edge or vertex count.
			double YG1=triangle.YG1, YG2=triangle.YG2, YG3=triangle.YG3;
			double XG1=triangle.XG1, XG2=triangle.XG2, XG3=triangle.XG3;
			
			m_surf[0]= XP*(YG3-YG2)+XG2*(YP-YG3) + XG3*(YG2-YP);
			m_surf[1]= XP*(YG1-YG3)+XG3*(YP-YG1) + XG1*(YG3-YP);
			m_surf[2]= XP*(YG2-YG1)+XG1*(YP-YG2) + XG2*(YG1-YP);
				
			if (m_surf[0]>=0 && m_surf[1]>=0 && m_surf[2]>=0)
				return true;
			else
				return false;
		}
		
		// checks if YP,XP lies in the traingle LV03
		private static bool FindTriangleLV03(double YP, double XP, Triangle triangle) {

			// Same test on the LV03 vertices, for LV03 input.
			double YL1=triangle.YL1, YL2=triangle.YL2, YL3=triangle.YL3;
			double XL1=triangle.XL1, XL2=triangle.XL2, XL3=triangle.XL3;

			m_surf[0]= XP*(YL3-YL2)+XL2*(YP-YL3) + XL3*(YL2-YP);
			m_surf[1]= XP*(YL1-YL3)+XL3*(YP-YL1) + XL1*(YL3-YP);
			m_surf[2]= XP*(YL2-YL1)+XL1*(YP-YL2) + XL2*(YL1-YP);
			
			if (m_surf[0]>=0 && m_surf[1]>=0 && m_surf[2]>=0)
				return true;
			else
				return false;		
		}
								   
		/// <summary>
		/// A 6-character field and three 14-character vertex name fields, then the vertices in LV03
		/// (YL/XL) and LV95 (YG/XG), with Y as east and X as north.
		/// </summary>
		public struct Triangle{
	
				public string TIN;
				public string T1;
				public string T2;
				public string T3;
			
				public double YL1;
                public double XL1;
				public double YL2;
				public double XL2;
				public double YL3;
				public double XL3;
			
				public double YG1;
				public double XG1;
				public double YG2;
				public double XG2;
				public double YG3;
				public double XG3;
		}

		/// <summary>
		/// Positions in m_alltriangle of the triangles recorded for one grid cell.
		/// </summary>
		public struct SpatialIndex {
			public int[] indextriangle;
		}
		
		/// <summary>
		/// Bounding box in fractional cell units, X along north and Y along east.
		/// </summary>
		public struct Rectangle {
			public double maxXRect;
			public double minXRect;
			public double maxYRect;
			public double minYRect;
		}
		
		/// <summary>
		/// One parsed point line; yearAdd is null when its year field is blank.
		/// </summary>
		private struct binPoint {
			public string name;
			public double e;
			public double n;
			public string yearAdd;
		}
	}
}
