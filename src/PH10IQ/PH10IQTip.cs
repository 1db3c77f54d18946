using BraveNia;

namespace PH10IQ
{
    /// <summary>
    /// A tip position with the head angles it was taken at.
    /// </summary>
    public class PH10IQTip
    {
        public Vector3D Tip { get; set; }
        public double AAngle { get; set; }
        public double BAngle { get; set; }

        public PH10IQTip()
        {
            Tip = new Vector3D();
        }

        public PH10IQTip(double x, double y, double z, double A, double B)
        {
            Tip = new Vector3D(x, y, z);
            AAngle = A;
            BAngle = B;
        }
    }
}
