using BraveNia;

namespace PH10IQ
{
    /// <summary>
    /// Head centre, axes and frame. H is the point of the B axis nearest the A axis, HO4ref goes
    /// from H to the A axis, and QCMMtoRH turns machine axes into the head frame RH, whose Z is
    /// the B axis and whose X is the A axis at the reference.
    /// </summary>
    public struct PH10IQHeadGeometry
    {
        public Vector3D H;
        public Vector3D Aref;
        public Vector3D B;
        public Vector3D HO4ref;
        public Quaternion QCMMtoRH;

        public PH10IQHeadGeometry(Vector3D Aref, Vector3D B, Vector3D H, Vector3D HO4ref)
        {
            this.Aref = Aref;
            this.B = B;
            this.H = H;
            this.HO4ref = HO4ref;
            QCMMtoRH = new Quaternion();
            ComputeCS();
        }

        /// <summary>
        /// The first circle turns about the A axis, the second about the B axis.
        /// </summary>
        public PH10IQHeadGeometry(CircleLocalisation AAxisCircle, CircleLocalisation BAxisCircle)
        {
            Aref = AAxisCircle.Normal;
            B = BAxisCircle.Normal;

            // Nearest points of the lines AAxisCircle.Centre + t Aref and BAxisCircle.Centre + u B.
            Vector3D w = AAxisCircle.Centre - BAxisCircle.Centre;
            double ab = Aref | B, aw = Aref | w, bw = B | w;
            double D = (Aref | Aref) * (B | B) - ab * ab;
            double t = (ab * bw - (B | B) * aw) / D;
            double u = ((Aref | Aref) * bw - ab * aw) / D;

            H = BAxisCircle.Centre + u * B;
            HO4ref = AAxisCircle.Centre + t * Aref - H;
            QCMMtoRH = new Quaternion();
            ComputeCS();
        }

        public void Init()
        {
            Aref = new Vector3D(1, 0, 0);
            B = new Vector3D(0, 0, 1);
            H = new Vector3D();
            HO4ref = new Vector3D();
            ComputeCS();
        }

        public void ComputeCS()
        {
            Vector3D Z = new Vector3D(B);
            Z.Normalize();
            Vector3D X = Aref - (Aref | Z) * Z;
            X.Normalize();
            Vector3D Y = Z ^ X;

            QCMMtoRH = new Quaternion(new Matrix3D(X, Y, Z));
        }
    }
}
