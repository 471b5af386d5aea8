/*
 * Exercises AppSettings against settings XML written into fresh temporary folders. Each test
 * builds a file, reads or changes it through one instance, then opens a second instance on the
 * same path to show that the changes reached the disk. Keys live in sections such as general and
 * layers, under nested dortavel, geodesy and software elements. One test feeds the older profile,
 * section and entry layout and checks that it is read under the newer section and key names.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace dortavel.geodesy.tests
{
	/// <summary>
	/// Settings read from and saved to the caller's XML file.
	/// </summary>
	public class AppSettingsTests
	{
		private static string WriteSettings(string fileName, string xml)
		{
			// NewTempDir ends with a directory separator, so plain concatenation gives a path
			// inside a folder unique to this call.
			string file = TestFiles.NewTempDir() + fileName;
			File.WriteAllText(file, xml);
			return file;
		}

		private static string Settings()
		{
			// The two layer elements carry different attributes, kind and name, so a lookup by the
			// name attribute has to pass over the first one.
			return WriteSettings("reframe.xml",
				"<dortavel><geodesy><software id=\"reframe\">" +
				"<general><language>de</language><procMode>2</procMode><factor>0.5</factor></general>" +
				"<layers><layer kind=\"x\">first</layer><layer name=\"b\">second</layer></layers>" +
				"</software></geodesy></dortavel>");
		}

		[Fact]
		public void TypedGettersReadTheFileOrFallBackToDefaults()
		{
			AppSettings settings = new AppSettings(Settings());
			Assert.Equal("de", settings.GetString("general", "language"));
			Assert.Equal(2, settings.GetInt32("general", "procMode"));
			Assert.Equal(0.5, settings.GetDouble("general", "factor"));
			// A missing key and a missing section both return the caller's default instead of
			// throwing.
			Assert.Equal("fr", settings.GetString("general", "missing", "fr"));
			Assert.Equal(7, settings.GetInt32("other", "missing", 7));
			Assert.Equal(2, settings.GetNodes("layers", "layer").Length);
			// A key with no matching element yields null, not an empty array.
			Assert.Null(settings.GetNodes("layers", "missing"));
		}

		[Fact]
		public void AFileOfAnotherSoftwareIsNotUsed()
		{
			// Here the software element is empty and the file is not named reframe.xml. The
			// instance ends up with no file: defaults come back, writes return false and
			// GetFilename is empty.
			AppSettings settings = new AppSettings(WriteSettings("other.xml", "<dortavel><geodesy><software id=\"reframe\"/></geodesy></dortavel>"));
			Assert.Equal("none", settings.GetString("general", "language", "none"));
			Assert.False(settings.SetSetting("general", "language", "fr"));
			Assert.Equal("", settings.GetFilename());
		}

		[Fact]
		public void SetAndDeletePlainSettingsAndNodesAreSaved()
		{
			string file = Settings();
			AppSettings settings = new AppSettings(file);
			Assert.True(settings.SetSetting("general", "language", "fr"));
			// Writing into a section that does not exist yet succeeds, so SetSetting creates the
			// section as needed.
			Assert.True(settings.SetSetting("newSection", "count", 3));
			// GetEmptyElement gives an element that can be filled and passed back whole to replace
			// the stored node.
			XmlElement node = settings.GetEmptyElement("procMode");
			node.InnerText = "5";
			Assert.True(settings.SetSetting("general", "procMode", node));
			Assert.True(settings.DeleteSetting("general", "factor"));
			// A second delete of the same key returns false, so the result tells whether anything
			// was removed.
			Assert.False(settings.DeleteSetting("general", "factor"));

			AppSettings saved = new AppSettings(file);
			Assert.Equal("fr", saved.GetString("general", "language"));
			Assert.Equal(3, saved.GetInt32("newSection", "count"));
			Assert.Equal(5, saved.GetInt32("general", "procMode"));
			Assert.Equal(-1.0, saved.GetDouble("general", "factor", -1.0));
			// EmptySection clears the section and saves it. The fresh instance below then reads an
			// empty string for language, which also shows that GetString without a default returns
			// empty for a missing key.
			Assert.True(saved.EmptySection("general"));
			Assert.Equal("", new AppSettings(file).GetString("general", "language"));
		}

		[Fact]
		public void AttributeSettingsSkipNodesWithoutThatAttribute()
		{
			string file = Settings();
			AppSettings settings = new AppSettings(file);
			XmlElement node = settings.GetEmptyElement("layer");
			node.SetAttribute("name", "b");
			node.InnerText = "replaced";
			// This overload replaces only the layer whose name attribute equals b. The first layer
			// has no name attribute and keeps its text.
			Assert.True(settings.SetSetting("layers", "layer", "name", "b", node));
			XmlNode[] layers = new AppSettings(file).GetNodes("layers", "layer");
			Assert.Equal(new[] { "first", "replaced" }, new[] { layers[0].InnerText, layers[1].InnerText });

			Assert.True(settings.DeleteSetting("layers", "layer", "name", "b"));
			Assert.False(settings.DeleteSetting("layers", "layer", "name", "b"));
			// Exactly one layer survives the delete: the one without a name attribute.
			Assert.Single(new AppSettings(file).GetNodes("layers", "layer"));
		}

		[Fact]
		public void AnOldProfileIsConvertedAndThenFound()
		{
			// An old-style profile, with sections and entries named by attributes, under the file
			// name Reframe.xml.
			string file = WriteSettings("Reframe.xml",
				"<profile><section name=\"Global settings\">" +
				"<entry name=\"ID\">42</entry><entry name=\"Language\">it</entry></section></profile>");
			AppSettings settings = new AppSettings(file);
			// Entries of the Global settings section are found under general with lower-cased
			// keys: Language as language and ID as id.
			Assert.Equal("it", settings.GetString("general", "language"));
			Assert.Equal("42", settings.GetString("general", "id"));
			// A key absent from the old profile, lastUpdCheck, comes back filled after the
			// conversion.
			Assert.Equal("2008-09-01", settings.GetString("general", "lastUpdCheck"));
			Assert.True(settings.SetSetting("general", "procMode", 1));
			// A write made after the conversion is read back by a new instance on the same path,
			// so the converted settings are what gets saved there.
			Assert.Equal(1, new AppSettings(file).GetInt32("general", "procMode"));
		}
	}
}
