using BraveNia;

namespace PH10IQ
{
    /// <summary>
    /// Head map entry: the rotation Q and offset V that the head makes at (AAngle, BAngle),
    /// relative to the reference position.
    /// </summary>
    public class PH10IQ_HeadMapValue
    {
        public double AAngle { get; set; }
        public double BAngle { get; set; }
        public Vector3D V { get; set; }
        public Quaternion Q { get; set; }
    }
}
