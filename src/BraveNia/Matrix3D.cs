/*
 * A 3×3 matrix of doubles, stored as three Vector3D rows, for building and applying 3D rotations.
 * Rotations can be built from three Euler angles, from an angle about an axis, or from yaw, pitch
 * and roll composed from the axis-angle form, and EulerAngles reads the first form back out. The
 * arithmetic operators return new matrices built from new row vectors. Inverse does Gauss-Jordan
 * elimination on a copy and picks each pivot row with GetMaxElement.
 */
using System;

namespace BraveNia
{
    [Serializable()]
    public class Matrix3D
    {
        #region attributes
        /// <summary>
        /// Always holds three rows. Every constructor fills all three before any indexer is used,
        /// and the indexers rely on that.
        /// </summary>
        Vector3D[] mRow;
        #endregion
        #region properties
        /// <summary>
        /// Both indices are checked before mRow is read or written, so a value outside 0..2 throws
        /// IndexOutOfRangeException with a message naming the bad index.
        /// </summary>
        public double this[int row, int col]
        {
            get
            {
                if (row < 0 || row > 2) throw new IndexOutOfRangeException("Row shall be 0, 1 or 2.");
                if (col < 0 || col > 2) throw new IndexOutOfRangeException("Col shall be 0, 1 or 2.");
                return mRow[row][col];
            }
            set
            {
                if (row < 0 || row > 2) throw new IndexOutOfRangeException("Row shall be 0, 1 or 2.");
                if (col < 0 || col > 2) throw new IndexOutOfRangeException("Col shall be 0, 1 or 2.");
                mRow[row][col] = value;
            }
        }
        /// <summary>
        /// The getter hands back the stored row object itself, so changing it changes this matrix.
        /// The setter stores the given reference without copying, so the caller and the matrix then
        /// share that row.
        /// </summary>
        public Vector3D this[int row]
        {
            get
            {
                if (row < 0 || row > 2) throw new IndexOutOfRangeException("Row shall be 0, 1 or 2.");
                return mRow[row];
            }
            set
            {
                if (row < 0 || row > 2) throw new IndexOutOfRangeException("Row shall be 0, 1 or 2.");
                mRow[row] = value;
            }
        }
        #endregion
        #region constructors

        /// <summary>
        /// All nine entries start at zero, which operator * and Transposee rely on before they fill
        /// each entry.
        /// </summary>
        public Matrix3D()
        {
            mRow = new Vector3D[3];
            mRow[0] = new Vector3D();
            mRow[1] = new Vector3D();
            mRow[2] = new Vector3D();
        }
        /// <summary>
        /// Each row is copied into a new Vector3D, so later changes to M do not reach this matrix.
        /// </summary>
        public Matrix3D(Matrix3D M)
        {
            mRow = new Vector3D[3];
            mRow[0] = new Vector3D(M[0]);
            mRow[1] = new Vector3D(M[1]);
            mRow[2] = new Vector3D(M[2]);
        }
        public Matrix3D(Vector3D row0, Vector3D row1, Vector3D row2)
        {
            mRow = new Vector3D[3];
            mRow[0] = new Vector3D(row0);
            mRow[1] = new Vector3D(row1);
            mRow[2] = new Vector3D(row2);
        }
        /// <summary>
        /// Builds the rotation from the three angles. Entry [2,2] is cos Theta and row 2 is
        /// (sinθ·sinψ, −sinθ·cosψ, cosθ), which is what EulerAngles inverts. All zero angles give
        /// the identity.
        /// </summary>
        public Matrix3D(double ThetaInRad, double PsiInRad, double PhiInRad)
        {
            mRow = new Vector3D[3];

            double sPsi = Math.Sin(PsiInRad), sTheta = Math.Sin(ThetaInRad), sPhi = Math.Sin(PhiInRad);
            double cPsi = Math.Cos(PsiInRad), cTheta = Math.Cos(ThetaInRad), cPhi = Math.Cos(PhiInRad);

            mRow[0] = new Vector3D(cPsi * cPhi - cTheta * sPsi * sPhi, sPsi * cPhi + cTheta * cPsi * sPhi, sTheta * sPhi);
            mRow[1] = new Vector3D(-cPsi * sPhi - cTheta * sPsi * cPhi, -sPsi * sPhi + cTheta * cPsi * cPhi, sTheta * cPhi);
            mRow[2] = new Vector3D(sTheta * sPsi, -sTheta * cPsi, cTheta);
        }
        /// <summary>
        /// Rodrigues' rotation formula. The axis components are used as given and are not
        /// normalized, so the result is a rotation only for a unit RotationVector. Example: θ = π/2
        /// about (0,0,1) gives rows (0,−1,0), (1,0,0), (0,0,1).
        /// </summary>
        public Matrix3D(double ThetaInRad, Vector3D RotationVector)
        {
            mRow = new Vector3D[3];

            double Cosine = Math.Cos(ThetaInRad), Sinus =Math.Sin(ThetaInRad);
            double Ux = RotationVector.X, Uy = RotationVector.Y, Uz = RotationVector.Z;

            this[0] = new Vector3D(
                Cosine + (1.0 - Cosine)*Ux*Ux,
                (1.0 - Cosine )* Ux* Uy - Sinus * Uz,
                (1.0 - Cosine)* Ux* Uz + Sinus * Uy);
            this[1] = new Vector3D(
                (1.0 - Cosine)* Ux* Uy + Sinus * Uz,
                Cosine + (1.0 - Cosine) * Uy * Uy,
                (1.0 - Cosine) * Uy * Uz - Sinus * Ux);
            this[2] = new Vector3D(
                (1.0 - Cosine) * Ux * Uz - Sinus * Uy,
                (1.0 - Cosine) * Uy * Uz + Sinus * Ux,
                Cosine + (1.0 - Cosine) * Uz * Uz);
        }
        /// <summary>
        /// YawPitchRoll needs at least three elements, read as yaw, pitch and roll in radians. Each
        /// later rotation axis is the earlier one carried by the rotations already applied.
        /// </summary>
        public Matrix3D(double[] YawPitchRoll)
        {
            double Yaw = YawPitchRoll[0], Pitch =YawPitchRoll[1], Roll =YawPitchRoll[2];

            mRow = new Vector3D[3];
            Vector3D X, Y, Z;
            Matrix3D R1, R2, R3;

            X = new Vector3D(1.0, 0.0, 0.0);
            Y = new Vector3D(0.0, 1.0, 0.0);
            Z = new Vector3D(0.0, 0.0, 1.0);

            // Yaw about Z, then pitch about X as turned by the yaw, then roll about Y as turned by
            // both. The product is applied in that order, so all zeros give the identity.
            R1 = new Matrix3D(Yaw, Z);
            R2 = new Matrix3D(Pitch, R1 * X);
            R3 = new Matrix3D(Roll, R2 * R1 * Y);

            Matrix3D M = R3 * R2 * R1;
            mRow[0] = M[0];
            mRow[1] = M[1];
            mRow[2] = M[2];
        }
        #endregion
        #region operator 
        public static Matrix3D operator +(Matrix3D A, Matrix3D B)
        { return new Matrix3D(A.mRow[0] + B.mRow[0], A.mRow[1] + B.mRow[1], A.mRow[2] + B.mRow[2]); }
        public static Matrix3D operator -(Matrix3D A, Matrix3D B)
        { return new Matrix3D(A.mRow[0] - B.mRow[0], A.mRow[1] - B.mRow[1], A.mRow[2] - B.mRow[2]); }
        /// <summary>
        /// Standard row-by-column product through the checked indexers: entry [i,j] sums
        /// A[i,k]·B[k,j] over k. Neither operand is changed.
        /// </summary>
        public static Matrix3D operator *(Matrix3D A, Matrix3D B)
        { 
            Matrix3D M = new Matrix3D();

            for (int I = 0; I < 3; I++)
                for (int j = 0; j < 3; j++)
                {
                    M[I, j] = 0;
                    for (int k = 0; k < 3; k++) M[I, j] += A[I, k] * B[k, j];
                }
                
            return M; 
        }
        /// <summary>
        /// Each component is the dot product (Vector3D's | operator) of one row of A with V.
        /// </summary>
        public static Vector3D operator *(Matrix3D A, Vector3D V)
        {
            return new Vector3D(A[0] | V, A[1] | V, A[2] | V);
        }
        public static Matrix3D operator *(double dA, Matrix3D B)
        { return new Matrix3D(dA * B[0], dA * B[1], dA * B[2]); }
        public static Matrix3D operator *(Matrix3D B, double dA)
        { return new Matrix3D(dA * B[0], dA * B[1], dA * B[2]); }
        /// <summary>
        /// Divides each row through Vector3D's division, which multiplies by 1/dA.
        /// </summary>
        public static Matrix3D operator /(Matrix3D B, double dA)
        { return new Matrix3D(B[0] / dA, B[1] / dA, B[2] / dA); }

        /// <summary>
        /// Returns a new matrix with M[i,j] = this[j,i]. For a rotation matrix this equals its
        /// inverse, which EulerAngles uses.
        /// </summary>
        public Matrix3D Transposee()
        {
            Matrix3D M = new Matrix3D();
            for (int I = 0; I < 3; I++)
                for (int j = 0; j < 3; j++)
                {
                    M[I, j] = this[j, I];
                }
            return M; 
        }

        #endregion
        #region functions
        public void InitializeToIdentity()
        {
            mRow[0] = new Vector3D(1.0, 0.0, 0.0);
            mRow[1] = new Vector3D(0.0, 1.0, 0.0);
            mRow[2] = new Vector3D(0.0, 0.0, 1.0);
        }
        /// <summary>
        /// Inverse of the (Theta, Psi, Phi) constructor. The three out values are reset to zero
        /// first, so Psi stays 0 when it cannot be separated from Phi.
        /// </summary>
        public void EulerAngles(ref double ThetaInRad, ref double PsiInRad, ref double PhiInRad)
        {
            double Threshold = 1e-12;
            ThetaInRad = 0.0; PsiInRad = 0.0; PhiInRad = 0.0;

            // Acos gives Theta in [0, π], so sTheta is never negative.
            ThetaInRad = Math.Acos(this[2,2]);
            double sTheta = Math.Sin(ThetaInRad);

            double x,y;
            // Dividing row 2 by sinθ leaves t1 = sinψ and t2 = cosψ, so Atan2 recovers ψ over the
            // full circle.
            if (Math.Abs(sTheta) > Threshold)
            {
                double t1 = this[2, 0] / sTheta;
                double t2 = -this[2, 1] / sTheta;
                PsiInRad = Math.Atan2(t1, t2);
                // With Phi = 0, this·Mᵀ leaves only the Phi rotation, whose first row is (cos φ,
                // sin φ, 0), so x and y feed Atan2 below.
                Matrix3D M = new Matrix3D(ThetaInRad, PsiInRad, PhiInRad);
                Matrix3D M2 = this * M.Transposee();

                x = M2[0, 0];
                y = M2[0, 1];
            }
            else
            {
                // Here sinθ is within 1e-12 of zero, so Psi and Phi cannot be told apart; Phi is
                // read straight from the first row and Psi stays 0.
                x = this[0, 0];
                y = this[0, 1];
            }

            PhiInRad = Math.Atan2(y, x);
        }
        public Vector3D Column(byte Index)
        {
            return new Vector3D(this[0, Index], this[1, Index], this[2, Index]);
        }

        /// <summary>
        /// Gauss-Jordan elimination on a copy M, so this matrix is unchanged, while every row swap
        /// and row operation is repeated on iM, which starts as the identity. Once M becomes the
        /// identity, iM holds the inverse. Example: diag(2,4,1) gives diag(0.5,0.25,1). Throws
        /// Geometry3DException for an all-zero column or a zero pivot.
        /// </summary>
        public Matrix3D Inverse()
        {
            Matrix3D iM = new Matrix3D();
            Matrix3D M = new Matrix3D(this);
            iM.InitializeToIdentity();

            Vector3D Col;
            byte iPivot, RowMax;
            double Pivot;
            for (iPivot = 0; iPivot < 3; iPivot++)
            {
                Col = new Vector3D(M.Column(iPivot));
                //if max in col == 0 => not inversible
                if (Col.Magnitude() == 0.0) throw new Geometry3DException("Cannot inverse the matrix. The column " + iPivot.ToString() + " is null.");
                byte Row;
                // Partial pivoting: the row at or below iPivot with the largest absolute value in
                // this column is swapped up, so a zero on the diagonal is avoided when a nonzero
                // lies below it.
                RowMax = GetMaxElement(Col, iPivot);
                Vector3D temp;
                if (RowMax != iPivot)
                {
                    //swap iPpivot, RowMax
                    temp = new Vector3D(M[iPivot]);
                    M[iPivot] = M[RowMax];
                    M[RowMax] = temp;
                    //swap for identity matrix
                    temp = new Vector3D(iM[iPivot]);
                    iM[iPivot] = iM[RowMax];
                    iM[RowMax] = temp;
                }

                // Can still be zero when the column is nonzero only above the pivot row, as in a
                // singular matrix.
                Pivot = M[iPivot, iPivot];
                if (Pivot == 0.0) throw new Geometry3DException("Cannot inverse the matrix. The pivot is zero.");

                // Scales the pivot row so the diagonal entry becomes 1 before it is used to clear
                // the column.
                M[iPivot] = M[iPivot] / Pivot;
                iM[iPivot] = iM[iPivot] / Pivot;

                // Clears column iPivot in every other row, above and below, so no
                // back-substitution pass is needed.
                for (Row = 0; Row < 3; Row++)
                {
                    if (Row != iPivot)
                    {
                        Pivot = -M[Row, iPivot];
                        M[Row] = M[Row] + Pivot * M[iPivot];
                        iM[Row] = iM[Row] + Pivot * iM[iPivot];
                    }
                }
            }

            return iM;
        }

        /// <summary>
        /// Searches only rows PivotPosition..2, so rows that already hold earlier pivots are never
        /// picked. Ties go to the lower row index; a position of 2 or more always returns 2.
        /// </summary>
        private byte GetMaxElement(Vector3D aVector, byte PivotPosition)
        {
            byte Row = PivotPosition;
            switch (Row)
            {
                case 0:                    
                    if (Math.Abs(aVector[0]) >= Math.Abs(aVector[1]) && Math.Abs(aVector[0]) >= Math.Abs(aVector[2])) return 0;
                    if (Math.Abs(aVector[1]) >= Math.Abs(aVector[0]) && Math.Abs(aVector[1]) >= Math.Abs(aVector[2])) return 1;
                    return 2;
                case 1:
                    if (Math.Abs(aVector[1]) >= Math.Abs(aVector[2])) return 1;
                    return 2;
                case 2:
                    return 2;
                default: return 2;
            }
        }
        #endregion
        #region object methods
        /// <summary>
        /// Rows are separated by a newline and a tab.
        /// </summary>
        public override string ToString()
        { return "[" + mRow[0].ToString() + "\n\t" + mRow[1].ToString() + "\n\t" + mRow[2].ToString() + "]" ; }
        /// <summary>
        /// Compares the rows component by component through Vector3D.Equals, which uses exact
        /// double equality with no tolerance.
        /// </summary>
        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null)
            {
                return false;
            }

            // If parameter cannot be cast to Matrix3D return false.
            Matrix3D m = obj as Matrix3D; 
            if (m == null)
            {
                return false;
            }

            // Return true if the fields match:
            return (this[0].Equals(m[0])) && (this[1].Equals(m[1])) && (this[2].Equals(m[2]));
        }
        public bool Equals(Matrix3D m)
        {
            // If parameter is null return false:
            if (m == null)
            {
                return false;
            }
            // Return true if the fields match:
            return (this[0].Equals(m[0])) && (this[1].Equals(m[1])) && (this[2].Equals(m[2]));
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        #endregion 
    }
}
