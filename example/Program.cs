using System;
using System.Globalization;
using dortavel.geodesy.reframe;

namespace dortavel.geodesy.example
{
	/// <summary>
	/// Does what a COM client does: creates reframeLib as an IReframe, hands it the datasets
	/// folder, then calls ComputeReframe (seven numbers) or ComputeGpsref (four numbers).
	/// Usage: example DATASETS_DIR east north height plaFrameIn plaFrameOut altFrameIn altFrameOut
	///        example DATASETS_DIR east_x_lon north_y_lat height_z flag
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			IReframe reframe = new reframeLib();
			reframe.SetDatasetsDir(args[0]);
			double east = double.Parse(args[1], CultureInfo.InvariantCulture);
			double north = double.Parse(args[2], CultureInfo.InvariantCulture);
			double height = double.Parse(args[3], CultureInfo.InvariantCulture);
			int status;
			if (args.Length == 8)
				status = reframe.ComputeReframe(ref east, ref north, ref height, int.Parse(args[4]), int.Parse(args[5]), int.Parse(args[6]), int.Parse(args[7]));
			else
				status = reframe.ComputeGpsref(ref east, ref north, ref height, int.Parse(args[4]));
			Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1:F7} {2:F7} {3:F4}", status, east, north, height));
		}
	}
}
