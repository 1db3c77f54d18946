using BraveNia;

namespace PH10IQ
{
    /// <summary>
    /// Probe reference tip and its horizontal direction of largest bending, Nmax.
    /// </summary>
    public struct PH10IQProbeGeometry
    {
        public Vector3D Gravity;
        public Vector3D Nmax;
        public PH10IQTip Reference;

        public PH10IQProbeGeometry(Vector3D Gravity, Vector3D Nmax, PH10IQTip Reference)
        {
            this.Gravity = Gravity;
            this.Nmax = Nmax;
            this.Reference = Reference;
        }
    }
}
