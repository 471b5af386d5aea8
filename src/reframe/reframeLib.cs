/*
 * Implements IReframe for COM callers by turning frame numbers and flags into calls on CFineltra,
 * CHtrans, CGeoid and CGPSref, and by mapping their results onto one set of return codes in which
 * 1 is the value treated as success. ComputeReframe validates the frames, then orders the
 * planimetric and height steps so that TransformAltimetry receives the position the branch
 * prepares for it. SetDatasetsDir stores a directory in a static field shared by every instance.
 */
namespace dortavel.geodesy.reframe
{
    using dortavel.geodesy.chgeo.v04r;
    using dortavel.geodesy.fineltra;
    using dortavel.geodesy.gpsref;
    using dortavel.geodesy.htrans;
    using System;
    using System.Runtime.InteropServices;

    [Guid("ADB148DA-A745-4a72-8FC1-DF367424A38F"), ClassInterface(ClassInterfaceType.None)]
    public class reframeLib : IReframe
    {
        /// <summary>
        /// Static, so a value set through any instance is seen by all instances.
        /// </summary>
        public static string datasetsDir = null;

        // Methods
        [ComVisible(true)]
        public int ComputeGpsref(ref double east_x_lon, ref double north_y_lat, ref double height_z, int flag)
        {
            // Maps flags 0 to 3 onto the direction codes 1, 4, -1 and -4 passed to CGPSref; any
            // other flag returns -2 without calling it.
            int direction = 0;
            switch (flag)
            {
                case 0:
                    direction = 1;
                    break;

                case 1:
                    direction = 4;
                    break;

                case 2:
                    direction = -1;
                    break;

                case 3:
                    direction = -4;
                    break;

                default:
                    return -2;
            }
            // A 0 from CGPSref becomes 1, and any other result becomes -1.
            return (CGPSref.ComputeGPSref(ref east_x_lon, ref north_y_lat, ref height_z, direction) == 0) ? 1 : -1;
        }

        [ComVisible(true)]
        public int ComputeReframe(ref double east, ref double north, ref double height, int plaFrameIn, int plaFrameOut, int altFrameIn, int altFrameOut)
        {
            CFineltra fineltra = new CFineltra();
            bool planimetryChanges = plaFrameIn != plaFrameOut;
            bool altimetryChanges = altFrameIn != altFrameOut;
            // Planimetric frames must be 0 or 1 and altimetric frames 0 to 2; a bad planimetric
            // frame is reported as -4 before the altimetric frames are checked.
            if (((plaFrameIn < 0) || (plaFrameIn > 1)) || ((plaFrameOut < 0) || (plaFrameOut > 1)))
            {
                return -4;
            }
            if (((altFrameIn < 0) || (altFrameIn > 2)) || ((altFrameOut < 0) || (altFrameOut > 2)))
            {
                return -5;
            }
            int result = 0;
            if (planimetryChanges && altimetryChanges)
            {
                // The planimetric step runs first only for input frame 1, so TransformAltimetry
                // sees the position after computeFineltra there and the untouched input for frame
                // 0, as in the altimetry-only branch.
                if (plaFrameIn == 1)
                {
                    int planimetryResult = fineltra.computeFineltra(ref east, ref north, plaFrameIn);
                    // Altimetry runs only when planimetryResult is -1 or higher; otherwise result
                    // keeps its initial 0.
                    if (planimetryResult >= -1)
                    {
                        result = reframeLib.TransformAltimetry(ref height, east, north, altFrameIn, altFrameOut);
                    }
                    // A planimetric code other than 1 takes precedence over a successful height
                    // step.
                    if ((result == 1) && (planimetryResult != 1))
                    {
                        result = planimetryResult;
                    }
                    return result;
                }
                result = reframeLib.TransformAltimetry(ref height, east, north, altFrameIn, altFrameOut);
                // A failed height step returns before east and north are changed.
                if (result != 1)
                {
                    return result;
                }
                return fineltra.computeFineltra(ref east, ref north, plaFrameIn);
            }
            if (planimetryChanges)
            {
                return fineltra.computeFineltra(ref east, ref north, plaFrameIn);
            }
            if (altimetryChanges)
            {
                // When only the height changes, a copy of the position in the planimetric frame 0
                // is used for the height lookup, and the caller's east and north are left
                // untouched. That copy is only converted when plaFrameIn is greater than 0.
                double eastLV03 = east;
                double northLV03 = north;
                if (plaFrameIn > 0)
                {
                    fineltra.computeFineltra(ref eastLV03, ref northLV03, plaFrameIn);
                }
                return reframeLib.TransformAltimetry(ref height, eastLV03, northLV03, altFrameIn, altFrameOut);
            }
            // Reached only when both the planimetric and the altimetric frames are unchanged.
            return -6;
        }

        [ComVisible(true)]
        public void SetDatasetsDir(string datasetsDirectory)
        {
            // An empty string is stored as null.
            if (datasetsDirectory == "")
            {
                datasetsDirectory = null;
            }
            datasetsDir = datasetsDirectory;
        }

        /// <summary>
        /// Chains CHtrans and CGeoid according to the frame pair, and a second step runs only when
        /// the first returned 1. Example: frames 0 to 2 call computeHtrans with 0, then
        /// computeGeoid with 0. A -2 from CHtrans becomes -11 and a -2 from CGeoid becomes -12.
        /// </summary>
        private static int TransformAltimetry(ref double height, double east, double north, int altFrameIn, int altFrameOut)
        {
            CHtrans htrans = new CHtrans();
            CGeoid geoid = new CGeoid();
            int altrans = 0;
            if (altFrameIn == 0)
            {
                altrans = htrans.computeHtrans(ref height, east, north, 0);
                if (altrans == -2)
                {
                    altrans = -11;
                }
                if ((altFrameOut == 2) && (altrans == 1))
                {
                    altrans = geoid.computeGeoid(ref height, east, north, 0);
                    if (altrans == -2)
                    {
                        altrans = -12;
                    }
                }
            }
            else if (altFrameIn == 1)
            {
                if (altFrameOut == 0)
                {
                    altrans = htrans.computeHtrans(ref height, east, north, 1);
                    if (altrans == -2)
                    {
                        altrans = -11;
                    }
                }
                else
                {
                    altrans = geoid.computeGeoid(ref height, east, north, 0);
                    if (altrans == -2)
                    {
                        altrans = -12;
                    }
                }
            }
            else
            {
                altrans = geoid.computeGeoid(ref height, east, north, 1);
                if (altrans == -2)
                {
                    altrans = -12;
                }
                if ((altFrameOut == 0) && (altrans == 1))
                {
                    altrans = htrans.computeHtrans(ref height, east, north, 1);
                    if (altrans == -2)
                    {
                        altrans = -11;
                    }
                }
            }
            // Runs after the -2 codes were renumbered, so a -1 from either step comes out as -2
            // without colliding with them.
            if (altrans == -1)
            {
                altrans = -2;
            }
            return altrans;
        }
    }
}
