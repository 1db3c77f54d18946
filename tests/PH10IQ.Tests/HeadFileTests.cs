/*
 * Checks what CreateHeadFile and the calibration setters leave in the head file, and how IniFile
 * finds, replaces and deletes values.
 */
using System;
using System.Globalization;
using System.IO;
using PH10IQ;
using PH10IQIniFile;
using Xunit;

namespace PH10IQTests
{
    public class HeadFileTests
    {
        [Fact]
        public void CreateHeadFileWritesCalibrationAndEmptyMap()
        {
            string path = Path.Combine(Rig.NewFolder(), "head.ini");
            PH10IQClass Probe = new PH10IQClass();
            // Before any head file exists, getLocalisationCount is expected to fail with
            // NoHeadFile.
            Rig.Throws("NoHeadFile", () => Probe.getLocalisationCount(out int none));

            // Set one second back so that a stored time without fractions of a second still falls
            // in range.
            DateTime before = DateTime.Now.AddSeconds(-1);
            Probe.CreateHeadFile(path);
            // These are set after CreateHeadFile yet read below from the file itself, so these
            // setters write to the file.
            Probe.Aref = 7.5;
            Probe.Bref = -15;
            Probe.SetHeadSerialNumber("HD 0042");

            Probe.getLocalisationCount(out int Count);
            Assert.Equal(0, Count);
            Probe.getLocalisationDateTime(out string LocDateTime);
            // The stored date must parse under en-GB rules.
            DateTime created = DateTime.Parse(LocDateTime, new CultureInfo("en-GB"));
            Assert.InRange(created, before, DateTime.Now);

            IniFile Ini = new IniFile(path);
            Assert.Equal("7.5", Ini.IniReadValue("Calibration informations", "Aref"));
            Assert.Equal("-15", Ini.IniReadValue("Calibration informations", "Bref"));
            Assert.Equal("HD 0042", Ini.IniReadValue("Calibration informations", "Head serial number"));
            // There are 62 entries: 48 B angles at A = 0 plus 14 A angles at B = 0, each holding
            // nine zeros.
            for (int i = 1; i <= 62; i++)
                Assert.Equal("0;0;0;0;0;0;0;0;0", Ini.IniReadValue("Head map", "Map position " + i));
        }

        [Fact]
        public void IniFileReadsWritesAndDeletesSections()
        {
            string path = Path.Combine(Rig.NewFolder(), "rules.ini");
            IniFile Writer = new IniFile(path);
            Assert.Equal("", Writer.IniReadValue("Head map", "Map position 1"));

            Writer.IniWriteValue("Head map", "Map position 1", "first");
            Writer.IniWriteValue("Other section", "Key", "kept");
            // A different case reaches the same section and key, so this replaces "first". The
            // Single check below shows that no second line was added.
            Writer.IniWriteValue("HEAD MAP", "map position 1", "second");

            // A second object on the same file sees the first one's writes.
            IniFile Reader = new IniFile(path);
            Assert.Equal("second", Reader.IniReadValue("Head map", "Map position 1"));
            Assert.Equal("", Reader.IniReadValue("Head map", "Map position 2"));
            Assert.Equal("", Reader.IniReadValue("Missing section", "Key"));
            Assert.Single(File.ReadAllLines(path), line => line.StartsWith("Map position 1", StringComparison.OrdinalIgnoreCase));

            // Writer sees the deletion made through Reader because every call reads the file
            // again.
            Reader.IniDeleteSection("Head map");
            Assert.Equal("", Writer.IniReadValue("Head map", "Map position 1"));
            Assert.Equal("kept", Writer.IniReadValue("Other section", "Key"));
        }
    }
}
