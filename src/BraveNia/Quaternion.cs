using System;

namespace BraveNia
{
    /// <summary>
    /// Rotation quaternion with scalar part W and vector part U. Rotations are right-handed, like
    /// Matrix3D's axis and angle constructor, and q1 * q2 rotates by q2 first and then by q1.
    /// </summary>
    [Serializable()]
    public class Quaternion
    {
        #region properties
        public double W { get; set; }
        public Vector3D U { get; set; }
        #endregion

        #region constructors
        /// <summary>
        /// The identity: no rotation.
        /// </summary>
        public Quaternion()
        {
            W = 1.0;
            U = new Vector3D();
        }
        public Quaternion(Vector3D U, double W)
        {
            this.U = new Vector3D(U);
            this.W = W;
        }
        /// <summary>
        /// Rotation by AngleInRad about the axis. The axis is used as given, so it must already be
        /// unit length.
        /// </summary>
        public Quaternion(double AngleInRad, Vector3D Axis)
        {
            W = Math.Cos(AngleInRad / 2.0);
            U = Math.Sin(AngleInRad / 2.0) * Axis;
        }
        /// <summary>
        /// Quaternion of a rotation matrix. The largest of W, Ux, Uy and Uz is taken from the
        /// diagonal first, so a rotation near 180 degrees, whose trace is negative, stays exact.
        /// </summary>
        public Quaternion(Matrix3D RotationMatrix)
        {
            Matrix3D M = RotationMatrix;
            double Trace = M[0, 0] + M[1, 1] + M[2, 2];
            double S;

            if (Trace > 0.0)
            {
                S = 2.0 * Math.Sqrt(1.0 + Trace);
                W = S / 4.0;
                U = new Vector3D((M[2, 1] - M[1, 2]) / S, (M[0, 2] - M[2, 0]) / S, (M[1, 0] - M[0, 1]) / S);
            }
            else if (M[0, 0] > M[1, 1] && M[0, 0] > M[2, 2])
            {
                S = 2.0 * Math.Sqrt(1.0 + M[0, 0] - M[1, 1] - M[2, 2]);
                W = (M[2, 1] - M[1, 2]) / S;
                U = new Vector3D(S / 4.0, (M[0, 1] + M[1, 0]) / S, (M[0, 2] + M[2, 0]) / S);
            }
            else if (M[1, 1] > M[2, 2])
            {
                S = 2.0 * Math.Sqrt(1.0 + M[1, 1] - M[0, 0] - M[2, 2]);
                W = (M[0, 2] - M[2, 0]) / S;
                U = new Vector3D((M[0, 1] + M[1, 0]) / S, S / 4.0, (M[1, 2] + M[2, 1]) / S);
            }
            else
            {
                S = 2.0 * Math.Sqrt(1.0 + M[2, 2] - M[0, 0] - M[1, 1]);
                W = (M[1, 0] - M[0, 1]) / S;
                U = new Vector3D((M[0, 2] + M[2, 0]) / S, (M[1, 2] + M[2, 1]) / S, S / 4.0);
            }
        }
        #endregion

        #region operator overload
        /// <summary>
        /// Hamilton product: the result rotates by B first and then by A.
        /// </summary>
        public static Quaternion operator *(Quaternion A, Quaternion B)
        {
            return new Quaternion(A.W * B.U + B.W * A.U + (A.U ^ B.U), A.W * B.W - (A.U | B.U));
        }
        #endregion

        #region functions
        /// <summary>
        /// The inverse rotation of a unit quaternion.
        /// </summary>
        public Quaternion Conjugate()
        {
            return new Quaternion(-1.0 * U, W);
        }
        /// <summary>
        /// q·v·q*, returned as a new vector.
        /// </summary>
        public Vector3D RotateVector3D(Vector3D V)
        {
            return (this * new Quaternion(V, 0.0) * Conjugate()).U;
        }
        /// <summary>
        /// The matrix M for which M * v equals RotateVector3D(v).
        /// </summary>
        public Matrix3D Matrix3D()
        {
            double x = U.X, y = U.Y, z = U.Z;

            return new Matrix3D(
                new Vector3D(W * W + x * x - y * y - z * z, 2.0 * (x * y - W * z), 2.0 * (x * z + W * y)),
                new Vector3D(2.0 * (x * y + W * z), W * W - x * x + y * y - z * z, 2.0 * (y * z - W * x)),
                new Vector3D(2.0 * (x * z - W * y), 2.0 * (y * z + W * x), W * W - x * x - y * y + z * z));
        }
        #endregion
    }
}
