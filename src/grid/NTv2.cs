/*
 * Reads a grid shift file in the NTv2 binary layout and applies its interpolated latitude and
 * longitude shifts to a point. ReadData parses the header and each subgrid into sub_grids.
 * ComputeTransformation and ToXYZ call it on first use and set m_FileAlreadyRead only after it
 * succeeds, so a failed read is tried again on the next call. ComputeTransformation scales the
 * input, picks a subgrid with CheckBorder, finds the cell with GridPos and interpolates with
 * BiLinear. Grid longitudes grow from e_long to w_long, and nodes are stored row by row from the
 * south, with each row starting at e_long.
 */
namespace dortavel.geodesy.grid
{
    using System;
    using System.IO;
    using System.Text;

    public class NTv2
    {
        /// <summary>
        /// num_file sets how many subgrid blocks are read; the labels the parser expects are the
        /// same whatever num_orec and num_srec hold.
        /// </summary>
        private int num_orec;
        private int num_srec;
        private int num_file;
        private string gs_type;
        private string version;
        private string system_f;
        private string system_t;
        private double major_f;
        private double minor_f;
        private double major_t;
        private double minor_t;
        private string gridfile = null;
        /// <summary>
        /// Set by ComputeTransformation and ToXYZ only after ReadData returns 0.
        /// </summary>
        private bool m_FileAlreadyRead = false;
        /// <summary>
        /// One entry per subgrid in file order; the index that CheckBorder returns refers to this
        /// order.
        /// </summary>
        private SubGrid[] sub_grids = null;

        public NTv2(string gridfile)
        {
            this.gridfile = gridfile;
        }

        /// <summary>
        /// Returns 0 on success, -1 when the file does not exist, and otherwise the 1-based number
        /// of the record at which parsing stopped. Each record is an 8-character label followed by
        /// an 8-byte value, and each integer value is followed by 4 bytes that are read and
        /// dropped.
        /// </summary>
        public int ReadData()
        {
            if (File.Exists(this.gridfile))
            {
                int record = 1;
                FileStream input = null;
                BinaryReader reader = null;
                try
                {
                    input = new FileStream(this.gridfile, FileMode.Open, FileAccess.Read, FileShare.Read);
                    reader = new BinaryReader(input);
                    // Labels are compared with their trailing spaces, so each one must fill all 8
                    // characters.
                    if (new string(reader.ReadChars(8)) == "NUM_OREC")
                    {
                        this.num_orec = reader.ReadInt32();
                        // Skips the 4 padding bytes that complete the 8-byte value field.
                        reader.ReadInt32();
                        record++;
                        if (new string(reader.ReadChars(8)) != "NUM_SREC")
                        {
                            return record;
                        }
                        this.num_srec = reader.ReadInt32();
                        reader.ReadInt32();
                        record++;
                        if (new string(reader.ReadChars(8)) != "NUM_FILE")
                        {
                            return record;
                        }
                        this.num_file = reader.ReadInt32();
                        reader.ReadInt32();
                        this.sub_grids = new SubGrid[this.num_file];
                        record++;
                        if (new string(reader.ReadChars(8)) != "GS_TYPE ")
                        {
                            return record;
                        }
                        this.gs_type = new string(reader.ReadChars(8));
                        // Only a GS_TYPE of SECONDS is accepted; any other value returns 4, the
                        // number of this record. In the same way, a mismatch at SYSTEM_F returns
                        // 6.
                        if (this.gs_type != "SECONDS ")
                        {
                            return record;
                        }
                        record++;
                        if (new string(reader.ReadChars(8)) != "VERSION ")
                        {
                            return record;
                        }
                        this.version = new string(reader.ReadChars(8));
                        record++;
                        if (new string(reader.ReadChars(8)) != "SYSTEM_F")
                        {
                            return record;
                        }
                        this.system_f = new string(reader.ReadChars(8));
                        record++;
                        if (new string(reader.ReadChars(8)) != "SYSTEM_T")
                        {
                            return record;
                        }
                        this.system_t = new string(reader.ReadChars(8));
                        record++;
                        if (new string(reader.ReadChars(8)) != "MAJOR_F ")
                        {
                            return record;
                        }
                        this.major_f = reader.ReadDouble();
                        record++;
                        if (new string(reader.ReadChars(8)) != "MINOR_F ")
                        {
                            return record;
                        }
                        this.minor_f = reader.ReadDouble();
                        record++;
                        if (new string(reader.ReadChars(8)) != "MAJOR_T ")
                        {
                            return record;
                        }
                        this.major_t = reader.ReadDouble();
                        record++;
                        if (new string(reader.ReadChars(8)) != "MINOR_T ")
                        {
                            return record;
                        }
                        this.minor_t = reader.ReadDouble();
                        record++;
                        // Subgrids are filled in file order; a failure inside one returns with the
                        // earlier subgrids and all header fields already stored.
                        this.sub_grids = new SubGrid[this.num_file];
                        for (int i = 0; i < this.num_file; i++)
                        {
                            if (new string(reader.ReadChars(8)) != "SUB_NAME")
                            {
                                return record;
                            }
                            string sub_name = new string(reader.ReadChars(8));
                            record++;
                            if (new string(reader.ReadChars(8)) != "PARENT  ")
                            {
                                return record;
                            }
                            string parent = new string(reader.ReadChars(8));
                            record++;
                            if (new string(reader.ReadChars(8)) != "CREATED ")
                            {
                                return record;
                            }
                            string created = new string(reader.ReadChars(8));
                            record++;
                            if (new string(reader.ReadChars(8)) != "UPDATED ")
                            {
                                return record;
                            }
                            string updated = new string(reader.ReadChars(8));
                            record++;
                            if (new string(reader.ReadChars(8)) != "S_LAT   ")
                            {
                                return record;
                            }
                            double s_lat = reader.ReadDouble();
                            record++;
                            if (new string(reader.ReadChars(8)) != "N_LAT   ")
                            {
                                return record;
                            }
                            double n_lat = reader.ReadDouble();
                            record++;
                            if (new string(reader.ReadChars(8)) != "E_LONG  ")
                            {
                                return record;
                            }
                            double e_long = reader.ReadDouble();
                            record++;
                            if (new string(reader.ReadChars(8)) != "W_LONG  ")
                            {
                                return record;
                            }
                            double w_long = reader.ReadDouble();
                            record++;
                            if (new string(reader.ReadChars(8)) != "LAT_INC ")
                            {
                                return record;
                            }
                            double lat_inc = reader.ReadDouble();
                            record++;
                            if (new string(reader.ReadChars(8)) != "LONG_INC")
                            {
                                return record;
                            }
                            double long_inc = reader.ReadDouble();
                            record++;
                            if (new string(reader.ReadChars(8)) != "GS_COUNT")
                            {
                                return record;
                            }
                            int count = reader.ReadInt32();
                            reader.ReadInt32();
                            record++;
                            // Each node record holds four 4-byte floats (latitude shift, longitude
                            // shift and their two accuracies), which are widened to double.
                            NodeValues[] valuesArray = new NodeValues[count];
                            double lat_shift_val = 0.0;
                            double long_shift_val = 0.0;
                            double lat_shift_acc = 0.0;
                            double long_shift_acc = 0.0;
                            for (int j = 0; j < count; j++)
                            {
                                lat_shift_val = reader.ReadSingle();
                                long_shift_val = reader.ReadSingle();
                                lat_shift_acc = reader.ReadSingle();
                                long_shift_acc = reader.ReadSingle();
                                valuesArray[j] = new NodeValues(lat_shift_val, long_shift_val, lat_shift_acc, long_shift_acc);
                            }
                            // count is stored as gs_count, while the SubGrid constructor derives
                            // the row and column counts from the bounds.
                            this.sub_grids[i] = new SubGrid(sub_name, parent, created, updated, s_lat, n_lat, e_long, w_long, lat_inc, long_inc, count, valuesArray);
                        }
                        if (new string(reader.ReadChars(8)) != "END     ")
                        {
                            return record;
                        }
                        // Consumes the 8-byte value field of the END record.
                        reader.ReadDouble();
                        record++;
                        reader.Close();
                        input.Close();
                        return 0;
                    }
                    return record;
                }
                catch (Exception)
                {
                    // A truncated file makes the reader throw, and the current record number is
                    // returned just as for a label mismatch.
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    if (input != null)
                    {
                        input.Close();
                    }
                    return record;
                }
                finally
                {
                    // Also closes the file when a header label does not match.
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    if (input != null)
                    {
                        input.Close();
                    }
                }
            }
            return -1;
        }

        public string GetSystemF()
        {
            return this.system_f;
        }

        public string GetSystemT()
        {
            return this.system_t;
        }

        public string GetVersion()
        {
            return this.version;
        }

        public double GetMajorF()
        {
            return this.major_f;
        }

        public double GetMinorF()
        {
            return this.minor_f;
        }

        public double GetMajorT()
        {
            return this.major_t;
        }

        public double GetMinorT()
        {
            return this.minor_t;
        }

        /// <summary>
        /// Writes one line per node of the given subgrid as UTF-16 text: index, original and
        /// shifted position divided by 3600 with longitude negated, the same four values undivided,
        /// then row and column numbers. Returns without creating the file when the grid cannot be
        /// read.
        /// </summary>
        public void ToXYZ(int subGridId, string filename)
        {
            if (!this.m_FileAlreadyRead)
            {
                if (this.ReadData() != 0)
                {
                    return;
                }
                this.m_FileAlreadyRead = true;
            }
            FileStream fs = new FileStream(filename, FileMode.Create);
            StreamWriter writer = new StreamWriter(fs, Encoding.Unicode);
            try
            {
                // An out-of-range subGridId throws before the header line and is swallowed,
                // leaving a file with no rows.
                double e_long = this.sub_grids[subGridId].e_long;
                double s_lat = this.sub_grids[subGridId].s_lat;
                double lon_shifted = 0.0;
                double lat_shifted = 0.0;
                // Convert.ToInt32 rounds to the nearest integer, so a quotient such as 2.9999999
                // still gives 3. Example: e_long 20000, w_long 21800 and long_inc 600 give 1 + 3 =
                // 4 columns.
                int columns = Convert.ToInt32(1.0 + ((this.sub_grids[subGridId].w_long - this.sub_grids[subGridId].e_long) / this.sub_grids[subGridId].long_inc));
                int col = 1;
                int line = 1;
                writer.WriteLine("ID Lon Lat Lon1 Lat1 Lon2 Lat2 Lon3 Lat3 Line Col");
                for (int i = 0; i < this.sub_grids[subGridId].gs_count; i++)
                {
                    NodeValues values = this.sub_grids[subGridId].GetNode(i);
                    lon_shifted = e_long + values.GetLonShift();
                    lat_shifted = s_lat + values.GetLatShift();
                    writer.WriteLine(string.Concat(new object[] { 
                        i, " ", (-e_long / 3600.0).ToString("0.000000"), " ", (s_lat / 3600.0).ToString("0.000000"), " ", (-lon_shifted / 3600.0).ToString("0.000000"), " ", (lat_shifted / 3600.0).ToString("0.000000"), " ", 
                        (-e_long).ToString("0.000000"), " ", s_lat.ToString("0.000000"), " ", (-lon_shifted).ToString("0.000000"), " ", lat_shifted.ToString("0.000000"), " ", line, 
                        " ", col
                     }));
                    // After the last column the position goes back to e_long and moves one lat_inc
                    // north, which follows the row-by-row node order.
                    if (col == columns)
                    {
                        line++;
                        col = 1;
                        e_long = this.sub_grids[subGridId].e_long;
                        s_lat += this.sub_grids[subGridId].lat_inc;
                    }
                    else
                    {
                        e_long += this.sub_grids[subGridId].long_inc;
                        col++;
                    }
                }
            }
            catch (Exception)
            {
            }
            writer.Close();
            fs.Close();
        }

        /// <summary>
        /// Returns the index of the last subgrid in file order whose bounds, borders included,
        /// contain the point, or -1 when no subgrid does.
        /// </summary>
        private int CheckBorder(double longitude, double latitude)
        {
            int id = -1;
            for (int i = 0; i < this.num_file; i++)
            {
                if ((((this.sub_grids[i].e_long <= longitude) && (this.sub_grids[i].w_long >= longitude)) && (this.sub_grids[i].s_lat <= latitude)) && (this.sub_grids[i].n_lat >= latitude))
                {
                    id = i;
                    continue;
                }
                if (id > i)
                {
                    return id;
                }
            }
            return id;
        }

        /// <summary>
        /// Counts whole increments from the e_long, s_lat corner, and floor picks the cell whose
        /// nodes surround the point. Example: e_long 20000, long_inc 600 and lon 21500 give 1500 /
        /// 600 = 2.5, so column 2.
        /// </summary>
        private void GridPos(double lon, double lat, int subGrid, ref int grid_col, ref int grid_line)
        {
            grid_col = Convert.ToInt32(Math.Floor(Math.Abs(((this.sub_grids[subGrid].e_long - lon) / this.sub_grids[subGrid].long_inc))));
            grid_line = Convert.ToInt32(Math.Floor(((lat - this.sub_grids[subGrid].s_lat) / this.sub_grids[subGrid].lat_inc)));
            // A point on the west or north border takes the last cell, whose far nodes exist.
            grid_col = Math.Min(grid_col, this.sub_grids[subGrid].c_count - 2);
            grid_line = Math.Min(grid_line, this.sub_grids[subGrid].l_count - 2);
        }

        /// <summary>
        /// Changes longitude and latitude in place. Returns 0 on success, -2 outside every subgrid,
        /// or the ReadData code when the grid cannot be read.
        /// </summary>
        public int ComputeTransformation(ref double longitude, ref double latitude, int flag)
        {
            int grid_col = 0;
            int grid_line = 0;
            int result = 0;
            double lon_corr = 0.0;
            double lat_corr = 0.0;
            if (!this.m_FileAlreadyRead)
            {
                result = this.ReadData();
                if (result != 0)
                {
                    return result;
                }
                this.m_FileAlreadyRead = true;
            }
            double lon_in = longitude;
            double lat_in = latitude;
            // Longitude is negated so that it grows in the same direction as the e_long to w_long
            // range that the grid bounds use; the scaled values are compared directly with the
            // grid's bounds and shifts.
            longitude *= -206264.80624709635;
            latitude *= 206264.80624709635;
            int id = this.CheckBorder(longitude, latitude);
            if (id > -1)
            {
                this.GridPos(longitude, latitude, id, ref grid_col, ref grid_line);
                this.BiLinear(id, grid_col, grid_line, longitude, latitude, ref lon_corr, ref lat_corr);
                // Math.Sign(flag - 0.5) is +1 for flag 1 and -1 for flag 0. With lon_corr 2.0,
                // flag 0 adds 2 to the scaled longitude and flag 1 subtracts 2.
                longitude -= Math.Sign(flag - 0.5) * lon_corr;
                latitude -= Math.Sign(flag - 0.5) * lat_corr;
                // The factors here are the reciprocals of those above, so they undo the scaling
                // and restore the original longitude sign.
                longitude *= -4.84813681109536E-06;
                latitude *= 4.84813681109536E-06;
                return 0;
            }
            // Outside every subgrid the caller's coordinates are handed back unchanged.
            longitude = lon_in;
            latitude = lat_in;
            return -2;
        }

        /// <summary>
        /// Bilinear interpolation over the four corner nodes of the cell. lat_frac is the
        /// fractional position in latitude and lon_frac the fractional position in longitude, both
        /// between 0 and 1 inside the cell. For example, a point at the middle of a cell yields the
        /// average of the four shifts.
        /// </summary>
        private void BiLinear(int subGridId, int grid_col, int grid_line, double lon_p, double lat_p, ref double lon_corr, ref double lat_corr)
        {
            // GridPos keeps grid_line+1 and grid_col+1 within the last row and column.
            NodeValues north_west = this.sub_grids[subGridId].GetNode(grid_col + 1, grid_line + 1);
            NodeValues north_east = this.sub_grids[subGridId].GetNode(grid_col, grid_line + 1);
            NodeValues south_west = this.sub_grids[subGridId].GetNode(grid_col + 1, grid_line);
            NodeValues south_east = this.sub_grids[subGridId].GetNode(grid_col, grid_line);
            // Rebuilds the cell bounds from the node indices, and the fractions below measure the
            // point from the grid_col, grid_line node.
            double lat_south = this.sub_grids[subGridId].s_lat + (grid_line * this.sub_grids[subGridId].lat_inc);
            double lat_north = lat_south + this.sub_grids[subGridId].lat_inc;
            double lon_east = this.sub_grids[subGridId].e_long + (grid_col * this.sub_grids[subGridId].long_inc);
            double lon_west = lon_east + this.sub_grids[subGridId].long_inc;
            double lat_frac = (lat_p - lat_south) / (lat_north - lat_south);
            double lon_frac = (lon_p - lon_east) / (lon_west - lon_east);
            // The formula is se + (ne − se)·lat_frac + (sw − se)·lon_frac + (se − ne + nw −
            // sw)·lat_frac·lon_frac. At fractions 0 and 0 it gives the south_east shift, and at 1
            // and 1 the terms cancel to the north_west shift.
            lon_corr = south_east.GetLonShift() + (((north_east.GetLonShift() - south_east.GetLonShift()) * lat_frac) + ((south_west.GetLonShift() - south_east.GetLonShift()) * lon_frac)) + (((((south_east.GetLonShift() - north_east.GetLonShift()) + north_west.GetLonShift()) - south_west.GetLonShift()) * lat_frac) * lon_frac);
            lat_corr = south_east.GetLatShift() + (((north_east.GetLatShift() - south_east.GetLatShift()) * lat_frac) + ((south_west.GetLatShift() - south_east.GetLatShift()) * lon_frac)) + (((((south_east.GetLatShift() - north_east.GetLatShift()) + north_west.GetLatShift()) - south_west.GetLatShift()) * lat_frac) * lon_frac);
        }

        /// <summary>
        /// Holds the shifts and accuracies of one node in the grid's units; only the two shifts
        /// have getters.
        /// </summary>
        private class NodeValues
        {
            private double lat_shift_val;
            private double lat_shift_acc;
            private double long_shift_acc;
            private double long_shift_val;

            public NodeValues(double lat_shift_val, double long_shift_val, double lat_shift_acc, double long_shift_acc)
            {
                this.lat_shift_val = lat_shift_val;
                this.long_shift_val = long_shift_val;
                this.lat_shift_acc = lat_shift_acc;
                this.long_shift_acc = long_shift_acc;
            }

            public double GetLatShift()
            {
                return this.lat_shift_val;
            }

            public double GetLonShift()
            {
                return this.long_shift_val;
            }
        }

        /// <summary>
        /// Bounds, increments and node array of one subgrid, with public fields that NTv2 reads
        /// directly.
        /// </summary>
        private class SubGrid
        {
            private string sub_name;
            private string parent;
            private string created;
            private string updated;
            public double s_lat;
            public double n_lat;
            public double e_long;
            public double w_long;
            public double lat_inc;
            public double long_inc;
            public int l_count;
            public int c_count;
            public double gs_count;
            private NTv2.NodeValues[] node_values = null;

            public SubGrid(string sub_name, string parent, string created, string updated, double s_lat, double n_lat, double e_long, double w_long, double lat_inc, double long_inc, double gs_count, NTv2.NodeValues[] node_values)
            {
                this.sub_name = sub_name;
                this.parent = parent;
                this.created = created;
                this.updated = updated;
                this.s_lat = s_lat;
                this.n_lat = n_lat;
                this.e_long = e_long;
                this.w_long = w_long;
                this.lat_inc = lat_inc;
                this.long_inc = long_inc;
                // Row and column counts are derived from the bounds and rounded to the nearest
                // integer. Example: s_lat 176400, n_lat 180000 and lat_inc 1800 give 1 + 2 = 3
                // rows.
                this.l_count = Convert.ToInt32(1.0 + ((n_lat - s_lat) / lat_inc));
                this.c_count = Convert.ToInt32(1.0 + ((w_long - e_long) / long_inc));
                this.gs_count = gs_count;
                this.node_values = node_values;
            }

            /// <summary>
            /// Row-major index from the e_long, s_lat node. Example: c_count 4, column 2 and row 1
            /// give index 6.
            /// </summary>
            public NTv2.NodeValues GetNode(int grid_col, int grid_line)
            {
                return this.node_values[grid_col + (grid_line * this.c_count)];
            }

            /// <summary>
            /// Indexes by position in file order, as ToXYZ walks the nodes.
            /// </summary>
            public NTv2.NodeValues GetNode(int cellId)
            {
                return this.node_values[cellId];
            }
        }
    }
}
