// Stand-in for the measuring machine and the motorised head it carries, a device that no machine
// here has. From a nominal head geometry it computes the positions the machine would report, so
// that the example and the tests can feed PH10IQClass as a controller would. It is not part of the
// library.
using System;
using BraveNia;

namespace Stubs
{
    public class SimulatedHead
    {
        public Vector3D HeadCentre;
        public Vector3D AAxis;        //Unit A-axis direction at B = 0
        public Vector3D BAxis;        //Unit B-axis direction, at right angles to AAxis
        public Vector3D AxisOffset;   //From the head centre to the A axis: zero or along AAxis ^ BAxis
        public Vector3D Stylus;       //From the A axis to the tip at A = B = 0
        public Vector3D[] StarBalls;  //Four star ball offsets from the tip
        public Vector3D Sphere;       //Centre of the fixed reference sphere
        public bool OnBed;

        /// <summary>
        /// Tip offset at (A, B) in degrees: head centre + R_B (axis offset + R_A stylus).
        /// </summary>
        public Vector3D TipOffset(double A, double B)
        {
            return Offset(A, B, Stylus);
        }

        /// <summary>
        /// What the machine reports for the tip: on the spindle, the machine position at which the
        /// tip sits on the sphere; on the bed, the tip's own position.
        /// </summary>
        public Vector3D Measure(double A, double B)
        {
            return Report(TipOffset(A, B));
        }

        public Vector3D MeasureStarBall(int Ball, double A, double B)
        {
            return Report(Offset(A, B, Stylus + StarBalls[Ball]));
        }

        private Vector3D Offset(double A, double B, Vector3D FromAAxis)
        {
            Matrix3D RA = new Matrix3D(A * Math.PI / 180, AAxis);
            Matrix3D RB = new Matrix3D(B * Math.PI / 180, BAxis);
            return HeadCentre + RB * (AxisOffset + RA * FromAAxis);
        }

        private Vector3D Report(Vector3D Offset)
        {
            return OnBed ? Offset : Sphere - Offset;
        }
    }
}
