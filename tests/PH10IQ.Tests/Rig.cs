/*
 * Builds the simulated head and the shared chains of PH10IQClass calls the tests start from.
 * Localised finds the head geometry from five tips. Mapped then maps 62 head positions, measuring
 * four star balls at each. Helpers feed measured points into any method taking (A, B, x, y, z),
 * check the message of a thrown exception, and compare tip positions. Mapped calls Localised
 * first, and head.ini is written into the folder given, where later steps read it back.
 */
using System;
using System.IO;
using System.Resources;
using BraveNia;
using PH10IQ;
using Stubs;
using Xunit;

namespace PH10IQTests
{
    /// <summary>
    /// The stand-in head and the controller's steps that the tests start from.
    /// </summary>
    static class Rig
    {
        /// <summary>
        /// Each test gets its own instance, so a test that changes the head cannot affect another.
        /// </summary>
        public static SimulatedHead NewHead(bool OnBed = false)
        {
            return new SimulatedHead
            {
                HeadCentre = new Vector3D(10, -5, -80),
                AAxis = new Vector3D(1, 0, 0),
                BAxis = new Vector3D(0, 0, 1),
                AxisOffset = new Vector3D(0, -2, 0),
                Stylus = new Vector3D(3, 5, -100),
                StarBalls = new[] { new Vector3D(10, 0, 0), new Vector3D(0, 10, 0), new Vector3D(-10, 0, 0), new Vector3D(0, -10, 0) },
                Sphere = new Vector3D(400, 300, -200),
                OnBed = OnBed,
            };
        }

        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call makes a new, empty
            // folder.
            string folder = Path.Combine(Path.GetTempPath(), "ph10iq-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void Throws(string MessageName, Action Call)
        {
            // The expected text is looked up by name in the library's own resources, so the tests
            // follow any change to the wording. Assert.Throws<Exception> passes only for exactly
            // Exception, not a derived type.
            string expected = new ResourceManager("PH10IQ.Resource1", typeof(PH10IQClass).Assembly).GetString(MessageName);
            Assert.Equal(expected, Assert.Throws<Exception>(Call).Message);
        }

        //Calls a method taking (A, B, x, y, z) with what the stand-in reports at (A, B)
        public static void Feed(Action<double, double, double, double, double> Call, SimulatedHead Head, double A, double B)
        {
            Vector3D P = Head.Measure(A, B);
            Call(A, B, P.X, P.Y, P.Z);
        }

        public static PH10IQClass Localised(SimulatedHead Head, string Folder)
        {
            PH10IQClass Probe = new PH10IQClass();
            Probe.CreateHeadFile(Path.Combine(Folder, "head.ini"));
            // The reference angles are set to zero before any tip is added.
            Probe.Aref = 0;
            Probe.Bref = 0;
            Probe.HeadOnBed = Head.OnBed;
            // Three tips at A = 90 differ in B, and three at B = 0 differ in A, with (90, 0)
            // shared by both. ComputeLocalisation rejects a set without such a spread.
            foreach (double[] AB in new[] { new double[] { 90, -90 }, new double[] { 90, 0 }, new double[] { 90, 90 }, new double[] { 0, 0 }, new double[] { 45, 0 } })
                Feed((A, B, x, y, z) => Probe.AddLocalisationTip(x, y, z, A, B), Head, AB[0], AB[1]);
            Probe.ComputeLocalisation();
            return Probe;
        }

        public static void MapPosition(PH10IQClass Probe, SimulatedHead Head, double A, double B)
        {
            // Clears the previous position's balls, so that each ComputeMapValue sees only the
            // four balls measured at this (A, B).
            Probe.ResetHeadMapTipList();
            for (int Ball = 0; Ball < 4; Ball++)
            {
                Vector3D P = Head.MeasureStarBall(Ball, A, B);
                Probe.AddMapTip(A, B, P.X, P.Y, P.Z);
            }
            Probe.ComputeMapValue();
        }

        //Localised, and the 62 head map positions mapped and saved
        public static PH10IQClass Mapped(SimulatedHead Head, string Folder)
        {
            PH10IQClass Probe = Localised(Head, Folder);
            // The B positions run from -172.5 to -172.5 + 7.5 × 47 = 180 at A = 0. They are
            // followed by A = 7.5 to 105 at B = 0, which gives 48 + 14 = 62 positions.
            for (int i = 0; i < 48; i++)
                MapPosition(Probe, Head, 0, -172.5 + 7.5 * i);
            for (int i = 1; i < 15; i++)
                MapPosition(Probe, Head, 7.5 * i, 0);
            // The map is built from the stored values before it is saved.
            Probe.CreateMap();
            Probe.SaveMap();
            return Probe;
        }

        public static void AssertClose(Vector3D Expected, double x, double y, double z)
        {
            double miss = (Expected - new Vector3D(x, y, z)).Magnitude();
            // The limit is an absolute 1e-6 in the head's length units, not scaled by the size of
            // the vector.
            Assert.True(miss < 1e-6, "Missed " + Expected.ToString("F6") + " by " + miss);
        }

        public static void AssertQTip(PH10IQClass Probe, Vector3D Expected, double A, double B)
        {
            // GetQTip reports in whatever frame setQH and HeadOnBed have set on the probe, so
            // Expected must be given in that same frame.
            Probe.GetQTip(A, B, out double x, out double y, out double z);
            AssertClose(Expected, x, y, z);
        }
    }
}
