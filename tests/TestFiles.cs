using System;
using System.Globalization;
using System.IO;
using Xunit;

// The loaders keep their datasets in static fields, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dortavel.geodesy.tests
{
	/// <summary>
	/// The shipped datasets folder, fresh temporary folders and a small ASCII mesh for the tests.
	/// </summary>
	internal static class TestFiles
	{
		public static string ResourcesDir
		{
			get
			{
				string dir = AppContext.BaseDirectory;
				while (!Directory.Exists(Path.Combine(dir, "src", "resources")))
					dir = Path.GetDirectoryName(dir);
				return Path.Combine(dir, "src", "resources") + Path.DirectorySeparatorChar;
			}
		}

		public static string NewTempDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), "reframeLib-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir + Path.DirectorySeparatorChar;
		}

		/// <summary>
		/// One 20 km square at LV03 500000/100000 split into two counter-clockwise triangles; the
		/// second frame is the first moved by (shiftE, shiftN). Extra triangle lines are appended.
		/// The title has an umlaut and the file ends with a blank line.
		/// </summary>
		public static void WriteMesh(string path, string thirdHeader, double shiftE, double shiftN, params string[] extraTriangles)
		{
			string[] names = { "A", "B", "C", "D" };
			double[] east = { 500000, 520000, 520000, 500000 };
			double[] north = { 100000, 100000, 120000, 120000 };
			using (StreamWriter w = new StreamWriter(path))
			{
				w.WriteLine("TEST MESH Zürich");
				w.WriteLine("");
				w.WriteLine(thirdHeader);
				w.WriteLine("T00001 " + Name("A") + " " + Name("B") + " " + Name("C"));
				w.WriteLine("T00002 " + Name("A") + " " + Name("C") + " " + Name("D"));
				foreach (string line in extraTriangles)
					w.WriteLine(line);
				w.WriteLine("-999");
				w.WriteLine("$$PK OLD");
				for (int i = 0; i < 4; i++)
					w.WriteLine(Point(names[i], east[i], north[i]));
				w.WriteLine("-999");
				w.WriteLine("$$PK NEW");
				for (int i = 0; i < 4; i++)
					w.WriteLine(Point(names[i], east[i] + shiftE, north[i] + shiftN));
				w.WriteLine("");
			}
		}

		public static string Name(string name)
		{
			return name.PadRight(14);
		}

		private static string Point(string name, double east, double north)
		{
			return string.Format(CultureInfo.InvariantCulture, "{0} {1,12:F3}{2,12:F3}", Name(name), east, north);
		}
	}
}
