// Does the controller's part: calibrates a head from the stand-in's measurements, then prints the
// tip offset PH10IQClass computes beside the stand-in's own. The files are written in the current
// folder.
using System;
using BraveNia;
using PH10IQ;
using Stubs;

class Program
{
    static void Main()
    {
        SimulatedHead Head = new SimulatedHead
        {
            HeadCentre = new Vector3D(10, -5, -80),
            AAxis = new Vector3D(1, 0, 0),
            BAxis = new Vector3D(0, 0, 1),
            AxisOffset = new Vector3D(0, -2, 0),
            Stylus = new Vector3D(3, 5, -100),
            StarBalls = new[] { new Vector3D(10, 0, 0), new Vector3D(0, 10, 0), new Vector3D(-10, 0, 0), new Vector3D(0, -10, 0) },
            Sphere = new Vector3D(400, 300, -200),
        };
        PH10IQClass Probe = new PH10IQClass();
        Probe.CreateHeadFile("head.ini");
        Probe.Aref = 0;
        Probe.Bref = 0;

        //Localisation: three tips at A = 90 and three at B = 0, (90, 0) shared
        Vector3D P;
        double[,] Positions = { { 90, -90 }, { 90, 0 }, { 90, 90 }, { 0, 0 }, { 45, 0 } };
        for (int i = 0; i < 5; i++)
        {
            P = Head.Measure(Positions[i, 0], Positions[i, 1]);
            Probe.AddLocalisationTip(P.X, P.Y, P.Z, Positions[i, 0], Positions[i, 1]);
        }
        Probe.ComputeLocalisation();

        //Head map: 48 B angles at A = 0, then 14 A angles at B = 0
        for (int i = 0; i < 62; i++)
        {
            double A = i < 48 ? 0 : 7.5 * (i - 47);
            double B = i < 48 ? -172.5 + 7.5 * i : 0;
            Probe.ResetHeadMapTipList();
            for (int Ball = 0; Ball < 4; Ball++)
            {
                P = Head.MeasureStarBall(Ball, A, B);
                Probe.AddMapTip(A, B, P.X, P.Y, P.Z);
            }
            Probe.ComputeMapValue();
        }
        Probe.CreateMap();
        Probe.SaveMap();

        //Probe: reference tip and three more tips
        Probe.CreatePrbFile("probe.ini");
        P = Head.Measure(0, 0);
        Probe.SetReferenceTip(0, 0, P.X, P.Y, P.Z);
        foreach (double[] AB in new[] { new double[] { 30, 0 }, new double[] { 60, 0 }, new double[] { 90, 90 } })
        {
            P = Head.Measure(AB[0], AB[1]);
            Probe.AddTipPosition(AB[0], AB[1], P.X, P.Y, P.Z);
        }
        Probe.ComputeProbeGeometry();

        Probe.setQH(Head.HeadCentre.X, Head.HeadCentre.Y, Head.HeadCentre.Z);
        Console.WriteLine("   A       B     GetQTip                          stand-in");
        foreach (double[] AB in new[] { new double[] { 0, 0 }, new double[] { 45, 90 }, new double[] { 105, -172.5 }, new double[] { 30, 180 } })
        {
            Probe.GetQTip(AB[0], AB[1], out double x, out double y, out double z);
            Console.WriteLine("{0,5} {1,7}   {2}   {3}", AB[0], AB[1], new Vector3D(x, y, z).ToString("F6"), Head.TipOffset(AB[0], AB[1]).ToString("F6"));
        }
    }
}
