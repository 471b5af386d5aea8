/*
 * Declares the interface, identified for COM by a fixed GUID, through which callers set a datasets
 * directory and convert coordinates passed by reference.
 */
using System;
using System.Runtime.InteropServices;

namespace dortavel.geodesy.reframe
{
    [Guid("2C777C16-EE22-46fb-81CA-F677BA3FEFE7")]
    public interface IReframe
    {
        void SetDatasetsDir(string datasetsDir);
        int ComputeReframe(ref double east, ref double north, ref double height, int plaFrameIn, int plaFrameOut, int altFrameIn, int altFrameOut);
        int ComputeGpsref(ref double east_x_lon, ref double north_y_lat, ref double height_z, int flag);
    }
}
