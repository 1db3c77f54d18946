using BraveNia;

namespace PH10IQ
{
    /// <summary>
    /// Vertical probe map entry: the bending vector at the angle alpha between the sphere vector
    /// and gravity.
    /// </summary>
    public struct PH10IQ_ProbeMapValue
    {
        public double alpha;
        public Vector3D BendingVector;

        public PH10IQ_ProbeMapValue(double alpha, Vector3D BendingVector)
        {
            this.alpha = alpha;
            this.BendingVector = BendingVector;
        }
    }
}
