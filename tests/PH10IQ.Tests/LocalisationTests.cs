/*
 * Checks head localisation in PH10IQClass against a SimulatedHead whose axes and offsets are
 * known. It covers the geometry found from five tips, the head.ini written and read back, and the
 * errors raised when steps come out of order or the tips are unusable. It also checks how the
 * gravity vector decides which bending data ComputeProbeGeometry asks for. Each test works in a
 * fresh folder from Rig.NewFolder.
 */
using System;
using System.IO;
using BraveNia;
using PH10IQ;
using Stubs;
using Xunit;

namespace PH10IQTests
{
    public class LocalisationTests
    {
        /// <summary>
        /// The allowed size of the ^ result scales with Actual's length, so a computed axis of any
        /// length can pass.
        /// </summary>
        private static void AssertParallel(Vector3D Expected, Vector3D Actual)
        {
            Assert.True((Expected ^ Actual).Magnitude() < 1e-9 * Actual.Magnitude(), Expected + " is not along " + Actual);
        }

        [Fact]
        public void ComputeLocalisationFindsHeadGeometry()
        {
            string folder = Rig.NewFolder();
            SimulatedHead Head = Rig.NewHead();
            PH10IQClass Probe = Rig.Localised(Head, folder);

            PH10IQHeadGeometry Geometry = Probe.HeadGeometry;
            AssertParallel(Head.BAxis, Geometry.B);
            AssertParallel(Head.AAxis, Geometry.Aref);
            // H is expected to be the calibration sphere's position relative to the head centre:
            // (400, 300, -200) - (10, -5, -80) = (390, 305, -120).
            Rig.AssertClose(Head.Sphere - Head.HeadCentre, Geometry.H.X, Geometry.H.Y, Geometry.H.Z);
            // Only the length is compared, to 9 decimals: |(0, -2, 0)| = 2, whatever direction
            // HO4ref is stored in.
            Assert.Equal(Head.AxisOffset.Magnitude(), Geometry.HO4ref.Magnitude(), 9);
            Probe.getLocalisationCount(out int Count);
            Assert.Equal(1, Count);
            // Index 1 gives back the angles of the first tip that Localised fed, (90, -90).
            Probe.getLocalisationHeadAngle(1, out double A, out double B);
            Assert.Equal(90, A);
            Assert.Equal(-90, B);

            // A fresh instance reading head.ini must match through Equals rather than within a
            // tolerance, so writing and reading the file must keep the vectors exactly as
            // computed.
            PH10IQClass Loaded = new PH10IQClass();
            Loaded.LoadHeadFile(Path.Combine(folder, "head.ini"));
            Assert.True(Geometry.H.Equals(Loaded.HeadGeometry.H));
            Assert.True(Geometry.HO4ref.Equals(Loaded.HeadGeometry.HO4ref));
            Assert.True(Geometry.B.Equals(Loaded.HeadGeometry.B));
            Assert.True(Geometry.Aref.Equals(Loaded.HeadGeometry.Aref));
        }

        [Fact]
        public void LocalisationErrors()
        {
            string folder = Rig.NewFolder();
            SimulatedHead Head = Rig.NewHead();
            PH10IQClass Probe = new PH10IQClass();
            // Reorders Rig.Feed's (A, B, x, y, z) into AddLocalisationTip's (x, y, z, A, B).
            Action<double, double, double, double, double> AddTip = (A, B, x, y, z) => Probe.AddLocalisationTip(x, y, z, A, B);
            // The gravity vector cannot be set before a head file exists.
            Rig.Throws("NoHeadFile", () => Probe.SetGravityVector(0, 0, -1));

            Probe.CreateHeadFile(Path.Combine(folder, "head.ini"));
            // The file exists after CreateHeadFile but holds no geometry until ComputeLocalisation
            // runs, so loading it fails.
            Rig.Throws("HeadGeo", () => new PH10IQClass().LoadHeadFile(Path.Combine(folder, "head.ini")));

            Rig.Feed(AddTip, Head, 0, 0);
            // A second tip at the same (A, B) is refused.
            Rig.Throws("LocAdded", () => Rig.Feed(AddTip, Head, 0, 0));
            foreach (double B in new double[] { 30, 60, 90, 120 })
                Rig.Feed(AddTip, Head, 0, B);
            // Five tips are accepted (B = 0, 30, 60, 90, 120), and a sixth is refused before its
            // angles are checked.
            Rig.Throws("EnoughLocData", () => Rig.Feed(AddTip, Head, 45, 0));
            // Five tips at one A angle and no three at one B angle
            Rig.Throws("WrongPositions", () => Probe.ComputeLocalisation());
        }

        /// <summary>
        /// Only one tip besides the reference is given, both at A = 0, so each gravity direction
        /// fails with its own message, which shows which bending model was chosen.
        /// </summary>
        [Fact]
        public void GravityVectorSwitchesHorizontalAndVerticalUse()
        {
            string folder = Rig.NewFolder();
            SimulatedHead Head = Rig.NewHead();
            PH10IQClass Probe = Rig.Mapped(Head, folder);
            Probe.CreatePrbFile(Path.Combine(folder, "probe.ini"));
            Rig.Feed(Probe.SetReferenceTip, Head, 0, 0);
            Rig.Feed(Probe.AddTipPosition, Head, 0, 90);

            // Across the B axis: the horizontal maps need tips at two A angles.
            Probe.SetGravityVector(0, -1, 0);
            Rig.Throws("NotEnoughBendingMaps", () => Probe.ComputeProbeGeometry());
            // Along the B axis: the vertical map needs three tips.
            Probe.SetGravityVector(0, 0, -1);
            Rig.Throws("NotEnoughBendingTips", () => Probe.ComputeProbeGeometry());
        }
    }
}
