using System.IO;

namespace dortavel.geodesy.resources
{
	/// <summary>
	/// Serves the datasets embedded in this assembly. The readers fall back to the datasets
	/// directory only when this throws, so a missing resource is an exception, never null.
	/// </summary>
	public class binaries
	{
		public static Stream getEmbeddedResource(string filename)
		{
			Stream stream = typeof(binaries).Assembly.GetManifestResourceStream(filename);
			if (stream == null)
				throw new FileNotFoundException("No embedded resource " + filename, filename);
			return stream;
		}
	}
}
