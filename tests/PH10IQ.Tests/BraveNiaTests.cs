/*
 * Checks that Quaternion and Matrix3D agree on rotation direction, product order and conversion
 * both ways, and checks Matrix3D's inverse and Euler angles, all to about 1e-12.
 */
using System;
using BraveNia;
using Xunit;

namespace PH10IQTests
{
    public class BraveNiaTests
    {
        /// <summary>
        /// The axes are normalised here because Quaternion's axis and angle constructor uses the
        /// axis exactly as given.
        /// </summary>
        private static Vector3D Unit(double x, double y, double z)
        {
            Vector3D v = new Vector3D(x, y, z);
            v.Normalize();
            return v;
        }

        private static void AssertClose(Vector3D Expected, Vector3D Actual)
        {
            Assert.True((Expected - Actual).Magnitude() < 1e-12, Expected + " != " + Actual);
        }

        private static void AssertIdentity(Matrix3D M)
        {
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    Assert.Equal(i == j ? 1.0 : 0.0, M[i, j], 12);
        }

        [Fact]
        public void QuarterTurnAboutZTurnsXIntoY()
        {
            // Right-handed: +90 degrees about Z takes X to Y.
            AssertClose(new Vector3D(0, 1, 0), new Quaternion(Math.PI / 2, new Vector3D(0, 0, 1)).RotateVector3D(new Vector3D(1, 0, 0)));
        }

        [Fact]
        public void MatrixAndQuaternionRotateAlike()
        {
            Vector3D v = new Vector3D(0.3, -1.2, 2.5);
            // A general rotation, then three of about 180 degrees whose largest diagonal entry is
            // in X, Y and Z in turn.
            Quaternion[] rotations =
            {
                new Quaternion(0.7, Unit(1, 2, 3)),
                new Quaternion(3.1, Unit(3, 1, 2)),
                new Quaternion(3.1, Unit(1, 3, 2)),
                new Quaternion(3.1, Unit(1, 2, 3)),
            };
            // Rotated vectors are compared rather than components, since q and -q give the same
            // rotation. For the angle 3.1 about (3, 1, 2), the trace 1 + 2cos 3.1 is about -1, so
            // the matrix constructor takes its X branch.
            foreach (Quaternion q in rotations)
            {
                AssertClose(q.RotateVector3D(v), q.Matrix3D() * v);
                AssertClose(q.RotateVector3D(v), new Quaternion(q.Matrix3D()).RotateVector3D(v));
            }
        }

        [Fact]
        public void ProductRotatesRightFactorFirstAndConjugateUndoes()
        {
            Vector3D v = new Vector3D(0.3, -1.2, 2.5);
            Quaternion qA = new Quaternion(0.4, Unit(1, 0, 0));
            Quaternion qB = new Quaternion(1.1, Unit(0, 1, 1));

            // qB * qA must rotate by qA first, the same as applying qA and then qB.
            AssertClose(qB.RotateVector3D(qA.RotateVector3D(v)), (qB * qA).RotateVector3D(v));
            AssertClose(v, qB.Conjugate().RotateVector3D(qB.RotateVector3D(v)));
        }

        [Fact]
        public void MatrixInverseAndEulerAngles()
        {
            Matrix3D M = new Matrix3D(new Vector3D(0, 2, 1), new Vector3D(1, 0, 3), new Vector3D(4, 1, 0));
            // The determinant of M is 25, so the inverse exists.
            AssertIdentity(M.Inverse() * M);

            // The second row is twice the first, so the determinant is zero and Inverse must
            // throw.
            Matrix3D Singular = new Matrix3D(new Vector3D(1, 2, 3), new Vector3D(2, 4, 6), new Vector3D(0, 1, 1));
            Assert.Throws<Geometry3DException>(() => Singular.Inverse());

            Matrix3D Euler = new Matrix3D(0.8, -2.1, 1.3);
            AssertIdentity(Euler * Euler.Transposee());

            double Theta = 0, Psi = 0, Phi = 0;
            // The angles read back must equal the constructor's, in the same order.
            Euler.EulerAngles(ref Theta, ref Psi, ref Phi);
            Assert.Equal(0.8, Theta, 12);
            Assert.Equal(-2.1, Psi, 12);
            Assert.Equal(1.3, Phi, 12);
        }
    }
}
