using BraveNia;

namespace PH10IQ
{
    /// <summary>
    /// Frame measured at one head map position, in the head frame RH: V is its origin and Q the
    /// rotation that turns RH's axes onto the frame's axes.
    /// </summary>
    public class PH10IQCS
    {
        public Vector3D V { get; set; }
        public Quaternion Q { get; set; }
        public double AAngle { get; set; }
        public double BAngle { get; set; }

        public PH10IQCS(Vector3D Centre, Vector3D Xaxis, Vector3D Yaxis, Vector3D Zaxis, double A, double B)
        {
            V = Centre;
            Q = new Quaternion(new Matrix3D(Xaxis, Yaxis, Zaxis).Transposee());
            AAngle = A;
            BAngle = B;
        }
    }
}
