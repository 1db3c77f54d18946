using System;
using System.IO;
using BraveNia;
using PH10IQ;
using Stubs;
using Xunit;

namespace PH10IQTests
{
    public class HeadMapTests
    {
        /// <summary>
        /// Covers the map's edges: 105 = 7.5 × 14 is the last A angle, and -172.5 and 180 = -172.5
        /// + 7.5 × 47 are the first and last B angles.
        /// </summary>
        private static readonly double[][] Positions = { new double[] { 0, 0 }, new double[] { 45, 90 }, new double[] { 105, -172.5 }, new double[] { 30, 180 } };

        [Fact]
        public void GetQTipGivesTheTipOffsetOnTheSpindle()
        {
            string folder = Rig.NewFolder();
            SimulatedHead Head = Rig.NewHead();
            PH10IQClass Probe = Rig.Mapped(Head, folder);
            Probe.CreatePrbFile(Path.Combine(folder, "probe.ini"));
            Rig.Feed(Probe.SetReferenceTip, Head, 0, 0);
            Probe.setQH(Head.HeadCentre.X, Head.HeadCentre.Y, Head.HeadCentre.Z);
            foreach (double[] AB in Positions)
                Rig.AssertQTip(Probe, Head.TipOffset(AB[0], AB[1]), AB[0], AB[1]);

            // The stand-in's A and B axes lie along machine X and Z, so the head frame is the
            // machine's.
            Matrix3D Expected = new Matrix3D(Math.PI / 2, Head.BAxis) * new Matrix3D(Math.PI / 4, Head.AAxis);
            // Expected is R_B(90) × R_A(45), so A is applied first; the entries are compared to 9
            // decimals.
            Probe.GetRotationFromReferenceTip(45, 90, out double x11, out double x12, out double x13,
                out double x21, out double x22, out double x23, out double x31, out double x32, out double x33);
            double[] Rows = { x11, x12, x13, x21, x22, x23, x31, x32, x33 };
            for (int i = 0; i < 9; i++)
                Assert.Equal(Expected[i / 3, i % 3], Rows[i], 9);

            // A fresh object loaded from the two saved files must give the same tips.
            PH10IQClass Loaded = new PH10IQClass();
            Loaded.LoadHeadFile(Path.Combine(folder, "head.ini"));
            Loaded.LoadPrbFile(Path.Combine(folder, "probe.ini"));
            Loaded.setQH(Head.HeadCentre.X, Head.HeadCentre.Y, Head.HeadCentre.Z);
            foreach (double[] AB in Positions)
                Rig.AssertQTip(Loaded, Head.TipOffset(AB[0], AB[1]), AB[0], AB[1]);
        }

        [Fact]
        public void GetQTipGivesTheTipPositionOnTheBed()
        {
            string folder = Rig.NewFolder();
            SimulatedHead Head = Rig.NewHead(OnBed: true);
            PH10IQClass Probe = Rig.Mapped(Head, folder);
            Probe.CreatePrbFile(Path.Combine(folder, "probe.ini"));
            Rig.Feed(Probe.SetReferenceTip, Head, 0, 0);
            // On the bed no setQH is called, and the tip's measured position is expected.
            foreach (double[] AB in Positions)
                Rig.AssertQTip(Probe, Head.Measure(AB[0], AB[1]), AB[0], AB[1]);
        }

        [Fact]
        public void HeadMapErrors()
        {
            string folder = Rig.NewFolder();
            SimulatedHead Head = Rig.NewHead();
            PH10IQClass Probe = new PH10IQClass();
            Probe.CreateHeadFile(Path.Combine(folder, "head.ini"));
            // A head file alone is not enough: GetQTip is expected to fail with
            // NoHeadLocalisation.
            Rig.Throws("NoHeadLocalisation", () => Probe.GetQTip(0, 0, out double x, out double y, out double z));

            Probe = Rig.Localised(Head, folder);
            for (int Ball = 0; Ball < 4; Ball++)
                Probe.AddMapTip(0, 15, Ball, 0, 0);
            Rig.Throws("EnoughTips", () => Probe.AddMapTip(0, 15, 0, 0, 0));
            Probe.ResetHeadMapTipList();
            Probe.AddMapTip(0, 15, 0, 0, 0);
            Rig.Throws("NotSameAB", () => Probe.AddMapTip(7.5, 15, 0, 0, 0));

            // (7.5, 15) is off the map grid, where A is nonzero only at B = 0. (0, 15) is on it,
            // since 15 = -172.5 + 7.5 × 25, and it maps once.
            Rig.Throws("InvalidMapValue", () => Rig.MapPosition(Probe, Head, 7.5, 15));
            Rig.MapPosition(Probe, Head, 0, 15);
            Rig.Throws("ExistingMapValue", () => Rig.MapPosition(Probe, Head, 0, 15));
        }
    }
}
