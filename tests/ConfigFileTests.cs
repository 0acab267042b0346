/*
 * Checks CConfigFile against small XML files written to temporary paths. The tests cover
 * reloading, falling back to defaults, names that contain quotes, and listing sections and
 * entries. Each test builds its own instance from a fresh file, so no test depends on state left
 * by another.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace MIDETRA.RENLABEX.Global.Tracing.Tests
{
	public class ConfigFileTests
	{
		/// <summary>
		/// The file is built to hit edge cases: two sections named db, a repeated host entry, an
		/// empty value, an entry with no value attribute, a section nested inside db, and an empty
		/// log section.
		/// </summary>
		const string Settings = "<settings>"
			+ "<section name='db'><entry name='host' value='localhost'/><entry name='host' value='second'/><entry name='empty' value=''/><entry name='novalue'/>"
			+ "<section name='inner'><entry name='x' value='1'/></section></section>"
			+ "<section name='db'><entry name='port' value='5432'/></section><section name='log'/></settings>";

		static string WriteFile(string aXml)
		{
			// GetTempFileName creates a new empty file on each call, so every test reads its own
			// copy.
			string strPath = Path.GetTempFileName();
			File.WriteAllText(strPath, aXml);
			return strPath;
		}

		[Fact]
		public void FailedLoadThrowsAndKeepsTheSettings()
		{
			CConfigFile Config = new CConfigFile(WriteFile(Settings));
			XmlElement Loaded = Config.Settings;
			Assert.Equal("settings", Loaded.Name);

			Assert.Throws<FileNotFoundException>(() => Config.LoadConfiguration(Path.Combine(Path.GetTempPath(), "no-such-settings.xml")));
			Assert.Throws<XmlException>(() => Config.LoadConfiguration(WriteFile("<settings>")));
			// Neither a missing file nor malformed XML may replace what was loaded before; the
			// same element must still be returned.
			Assert.Same(Loaded, Config.Settings);

			Config.LoadConfiguration(WriteFile("<other/>"));
			Assert.Equal("other", Config.Settings.Name);
			// Before anything is loaded, looking up a section gives null instead of throwing.
			Assert.Null(new CConfigFile().GetSection("db"));
		}

		[Fact]
		public void GetSectionAndGetValueFallBackToTheDefault()
		{
			CConfigFile Config = new CConfigFile(WriteFile(Settings));
			XmlElement Db = Config.GetSection("db");

			// Only the first match counts, so the second host entry ("second") is never returned.
			Assert.Equal("localhost", Config.GetValue(Db, "host", "d"));
			// An empty value attribute is a real value, and only a missing attribute falls back to
			// the default.
			Assert.Equal("", Config.GetValue(Db, "empty", "d"));
			Assert.Equal("d", Config.GetValue(Db, "novalue", "d"));
			// port is in the second db section, but only the first one is searched, so the default
			// comes back.
			Assert.Equal("d", Config.GetValue(Db, "port", "d"));
			Assert.Equal("d", Config.GetValue((XmlElement)null, "host", "d"));
			Assert.Null(Config.GetValue(Db, "missing"));

			Assert.Equal("localhost", Config.GetValue("db", "host", "d"));
			Assert.Equal("d", Config.GetValue("nosuch", "host", "d"));
			// A lookup by name alone sees only top-level sections; inner is found only when db is
			// given as the parent.
			Assert.Null(Config.GetSection("inner"));
			Assert.Equal("1", Config.GetValue(Config.GetSection("inner", Db), "x"));
			Assert.Equal("1", Config.GetValue("inner", "x", "d", Db));
		}

		[Fact]
		public void NamesMayHoldQuotes()
		{
			CConfigFile Config = new CConfigFile(WriteFile("<settings><section name='say \"hi\"'><entry name='quote \"q\"' value='quoted'/></section>"
				+ "<section name=\"it's\"><entry name=\"it's\" value='apostrophe'/></section></settings>"));

			Assert.NotNull(Config.GetSection("say \"hi\""));
			Assert.Equal("quoted", Config.GetValue("say \"hi\"", "quote \"q\"", "dflt"));
			Assert.Equal("apostrophe", Config.GetValue("it's", "it's", "dflt"));
		}

		[Fact]
		public void ListSectionsAndEntries()
		{
			XmlElement Root = new CConfigFile(WriteFile(Settings)).Settings;

			Assert.Equal(new[] { "db", "db", "log" }, CConfigFile.GetSections(Root).Cast<XmlElement>().Select(CConfigFile.GetName));
			Assert.Equal(new[] { "db", "inner", "db", "log" }, CConfigFile.GetSections(Root, true).Cast<XmlElement>().Select(CConfigFile.GetName));
			XmlElement[] Entries = CConfigFile.GetEntries((XmlElement)Root.FirstChild).Cast<XmlElement>().ToArray();
			// An entry without a value attribute lists as an empty string, not null.
			Assert.Equal(new[] { "host=localhost", "host=second", "empty=", "novalue=" }, Entries.Select(e => CConfigFile.GetName(e) + "=" + CConfigFile.GetValue(e)));
			Assert.Null(CConfigFile.GetSections(null));
			Assert.Null(CConfigFile.GetEntries(null));
		}
	}
}
