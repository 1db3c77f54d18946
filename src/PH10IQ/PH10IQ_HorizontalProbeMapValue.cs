using BraveNia;

namespace PH10IQ
{
    /// <summary>
    /// Horizontal probe map entry: the bending vector at (AAngle, BAngle). A struct, so entries
    /// taken from a map are copies.
    /// </summary>
    public struct PH10IQ_HorizontalProbeMapValue
    {
        public double AAngle { get; set; }
        public double BAngle { get; set; }
        public Vector3D BendingVector { get; set; }

        public PH10IQ_HorizontalProbeMapValue(double AAngle, double BAngle, Vector3D BendingVector)
        {
            this.AAngle = AAngle;
            this.BAngle = BAngle;
            this.BendingVector = BendingVector;
        }
    }
}
