/*
 * Checks the probe geometry that PH10IQClass computes on top of a mapped head. The vertical probe
 * map is built when gravity lies along the B axis, and the horizontal maps when it lies across it.
 * Both are saved to probe.ini and read back. The tests then compare the tip positions from GetQTip
 * and GetMapCheckTip with the positions the SimulatedHead gives. Every test starts from
 * Rig.Mapped, which localises and maps the head first.
 */
using System.Globalization;
using System.IO;
using BraveNia;
using PH10IQ;
using PH10IQIniFile;
using Stubs;
using Xunit;

namespace PH10IQTests
{
    public class ProbeTests
    {
        //Reference tip at (0, 0) and three more tips on a head whose B axis is along gravity
        private static void ComputeVerticalProbe(PH10IQClass Probe, SimulatedHead Head, string folder)
        {
            // The probe file has to exist before any tip is taken, and the reference tip is set
            // before the others are added.
            Probe.CreatePrbFile(Path.Combine(folder, "probe.ini"));
            Rig.Feed(Probe.SetReferenceTip, Head, 0, 0);
            Rig.Feed(Probe.AddTipPosition, Head, 30, 0);
            Rig.Feed(Probe.AddTipPosition, Head, 60, 0);
            // Tips at A = 0, 30, 60 and 90 give the four map positions that probe.ini is checked
            // for.
            Rig.Feed(Probe.AddTipPosition, Head, 90, 90);
            Probe.ComputeProbeGeometry();
        }

        [Fact]
        public void VerticalProbeMapKeepsGetQTipOnTheTip()
        {
            string folder = Rig.NewFolder();
            SimulatedHead Head = Rig.NewHead();
            PH10IQClass Probe = Rig.Mapped(Head, folder);
            // Computing before CreatePrbFile fails, because there is no probe file to write to.
            Rig.Throws("NoProbeFile", () => Probe.ComputeProbeGeometry());
            ComputeVerticalProbe(Probe, Head, folder);

            IniFile File = new IniFile(Path.Combine(folder, "probe.ini"));
            // An empty string would mean the key is missing, so this shows the reference geometry
            // was written.
            Assert.NotEqual("", File.IniReadValue("Reference geometry", "Normal vector"));
            Assert.Equal("4", File.IniReadValue("Probe map", "Number of positions"));

            // The rebuilt instance must give the same tips as the one that computed them, so
            // head.ini and probe.ini must hold everything GetQTip uses.
            PH10IQClass Loaded = new PH10IQClass();
            Loaded.LoadHeadFile(Path.Combine(folder, "head.ini"));
            Loaded.LoadPrbFile(Path.Combine(folder, "probe.ini"));
            foreach (PH10IQClass Computed in new[] { Probe, Loaded })
            {
                // Sets the head centre the tips are reported from, and the expected values are
                // Head.TipOffset at the same angles.
                Computed.setQH(Head.HeadCentre.X, Head.HeadCentre.Y, Head.HeadCentre.Z);
                // These angles lie between and beyond the tips. A = 105 is past the last tip at A
                // = 90 and is the last A of Rig.Mapped. B = -172.5 is its first B.
                foreach (double[] AB in new[] { new double[] { 15, 0 }, new double[] { 45, 90 }, new double[] { 105, -172.5 }, new double[] { 75, 30 } })
                    Rig.AssertQTip(Computed, Head.TipOffset(AB[0], AB[1]), AB[0], AB[1]);
            }
        }

        [Fact]
        public void HorizontalProbeMapsFoldAndKeepGetQTipOnTheTip()
        {
            string folder = Rig.NewFolder();
            SimulatedHead Head = Rig.NewHead();
            PH10IQClass Probe = Rig.Mapped(Head, folder);
            // (0, -1, 0) lies across the B axis (0, 0, 1), which selects the horizontal maps.
            Probe.SetGravityVector(0, -1, 0);
            Probe.CreatePrbFile(Path.Combine(folder, "probe.ini"));
            Rig.Feed(Probe.SetReferenceTip, Head, 0, 0);
            // Two A angles with three B angles each give one map per A, hence the two maps checked
            // below.
            foreach (double A in new double[] { 30, 60 })
                foreach (double B in new double[] { -90, 0, 90 })
                    Rig.Feed(Probe.AddTipPosition, Head, A, B);
            Probe.ComputeProbeGeometry();

            IniFile File = new IniFile(Path.Combine(folder, "probe.ini"));
            Assert.Equal("2", File.IniReadValue("Horizontal Probe Map", "Number of Maps"));
            foreach (string Map in new[] { "Horizontal Probe Map 1", "Horizontal Probe Map 2" })
            {
                // The three B angles become five keys. The extra keys, -270 and 270, lie one full
                // turn from 90 and -90, so the ends of each map reach past ±180. Key 3 is not
                // checked.
                Assert.Equal("5", File.IniReadValue(Map, "Number of Map Values"));
                Assert.StartsWith("-270;", File.IniReadValue(Map, "Map Value 1"));
                Assert.StartsWith("-90;", File.IniReadValue(Map, "Map Value 2"));
                Assert.StartsWith("90;", File.IniReadValue(Map, "Map Value 4"));
                Assert.StartsWith("270;", File.IniReadValue(Map, "Map Value 5"));
            }
            // Only one point is discarded, and it is listed at A = 0, B = 0, the reference tip's
            // angles.
            Assert.StartsWith("0;0;", File.IniReadValue("Discarded Points", "Point 1"));
            Assert.Equal("", File.IniReadValue("Discarded Points", "Point 2"));

            Probe.setQH(Head.HeadCentre.X, Head.HeadCentre.Y, Head.HeadCentre.Z);
            // B = 45 falls between the map keys 0 and 90. A = 15 and A = 90 lie outside the mapped
            // A angles 30 and 60.
            foreach (double A in new double[] { 15, 45, 90 })
                Rig.AssertQTip(Probe, Head.TipOffset(A, 45), A, 45);
        }

        [Fact]
        public void BendingOnTheBedIsInterpolatedAsOnTheSpindle()
        {
            string folder = Rig.NewFolder();
            SimulatedHead Head = Rig.NewHead();
            PH10IQClass Probe = Rig.Mapped(Head, folder);
            ComputeVerticalProbe(Probe, Head, folder);
            // Bending that changes along the map, so that it matters which entries are blended
            IniFile File = new IniFile(Path.Combine(folder, "probe.ini"));
            for (int i = 1; i <= 4; i++)
            {
                string Alpha = File.IniReadValue("Probe map", "Map position " + i).Split(';')[0];
                // Keeps each position's first field and replaces the rest. For i = 2 the line
                // becomes "alpha;0.2;-0.2;0.02". The invariant culture writes '.' decimals
                // whatever the machine's culture is.
                File.IniWriteValue("Probe map", "Map position " + i, Alpha + ";" + (0.1 * i).ToString(CultureInfo.InvariantCulture) + ";" + (-0.05 * i * i).ToString(CultureInfo.InvariantCulture) + ";0.02");
            }
            // Reloads so that the edited values replace the ones held since ComputeProbeGeometry.
            Probe.LoadPrbFile(Path.Combine(folder, "probe.ini"));

            // On the bed GetQTip only adds the head centre, so the difference is the same at any
            // angle inside the map.
            Vector3D[] Difference = new Vector3D[2];
            double[] As = { 45, 75 };
            // A = 45 lies between the tips at 30 and 60, and A = 75 between 60 and 90, so each
            // angle blends a different pair of map entries.
            for (int k = 0; k < 2; k++)
            {
                // The flag is switched on the same instance between the two calls, so the only
                // change is where the head is mounted.
                Probe.HeadOnBed = false;
                Probe.GetQTip(As[k], 0, out double x, out double y, out double z);
                Probe.HeadOnBed = true;
                Probe.GetQTip(As[k], 0, out double xBed, out double yBed, out double zBed);
                Difference[k] = new Vector3D(xBed - x, yBed - y, zBed - z);
            }
            Rig.AssertClose(Difference[0], Difference[1].X, Difference[1].Y, Difference[1].Z);
        }

        [Fact]
        public void MapCheckOnTheBedGivesTheTipPosition()
        {
            string folder = Rig.NewFolder();
            // OnBed also sets Probe.HeadOnBed, through Rig.Localised.
            SimulatedHead Head = Rig.NewHead(OnBed: true);
            PH10IQClass Probe = Rig.Mapped(Head, folder);
            ComputeVerticalProbe(Probe, Head, folder);

            // The map-check reference is taken at (0, 0) on the already computed probe.
            Rig.Feed(Probe.SetMapCheckReferenceTip, Head, 0, 0);
            Probe.GetMapCheckTip(45, 90, out double x, out double y, out double z);
            // The result must match the measured point itself, not an offset from the head centre.
            Rig.AssertClose(Head.Measure(45, 90), x, y, z);
        }
    }
}
