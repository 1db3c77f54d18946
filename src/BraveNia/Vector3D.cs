/*
 * A three-component vector of doubles stored in a three-element array, with copy and
 * spherical-angle constructors, conversions back to spherical and cylindrical coordinates, and
 * operators for sum, difference, scaling, cross product (^) and dot product (|). It serializes its
 * components itself under the names X, Y and Z, and the serialization constructor reads them back
 * under those names. Equality compares the components exactly.
 */
using System;

using System.Runtime.Serialization;

namespace BraveNia
{
    [Serializable()]
    public class Vector3D : ISerializable
    {
        #region attributes
        /// <summary>
        /// Each constructor allocates its own array, so no two vectors share storage.
        /// </summary>
        private double[] m_v;
        #endregion

        #region properties
        public double X { get { return m_v[0]; }set { m_v[0] = value; } }
        public double Y { get { return m_v[1]; }set { m_v[1] = value; } }
        public double Z { get { return m_v[2]; }set { m_v[2] = value; } }
        /// <summary>
        /// Any exception from the array access is rethrown as IndexOutOfRangeException with one
        /// fixed message, whatever the bad index was.
        /// </summary>
        public double this[int Index]
        {
            get 
            { 
                try { return m_v[Index]; } 
                catch(Exception) { throw new IndexOutOfRangeException("Index is not 0, 1 or 2."); }
            }
            set 
            { 
                try { m_v[Index] = value; } 
                catch (Exception) { throw new IndexOutOfRangeException("Index is not 0, 1 or 2."); }
            }
        }
        #endregion

        #region constructors
        public Vector3D()
        {
            m_v = new double[3];
            m_v[0] = 0.0;
            m_v[1] = 0.0;
            m_v[2] = 0.0;
        }
        public Vector3D(double x,double y,double z)
        {
            m_v = new double[3];
            m_v[0] = x;
            m_v[1] = y;
            m_v[2] = z;
        }
        /// <summary>
        /// Builds a unit vector. Azimuth is measured in the XY plane from +X, and elevation from
        /// that plane toward +Z. Example: azimuth 0 and elevation π/2 give (0, 0, 1).
        /// </summary>
        public Vector3D(double AzimuthInRad, double ElevationInRad)
        {
            double Ca = Math.Cos(AzimuthInRad);
            double Sa = Math.Sin(AzimuthInRad);
            double Ce = Math.Cos(ElevationInRad);
            double Se = Math.Sin(ElevationInRad);

            m_v = new double[3];
            m_v[0] = Ca * Ce;
            m_v[1] = Sa * Ce;
            m_v[2] = Se;
        }
        /// <summary>
        /// Copies only the first three elements; an array with fewer than three throws.
        /// </summary>
        public Vector3D(double[] v)
        {
            m_v = new double[3];
            m_v[0] = v[0];
            m_v[1] = v[1];
            m_v[2] = v[2];
        }
        public Vector3D(Vector3D V)
        {
            m_v = new double[3];
            m_v[0] = V.m_v[0];
            m_v[1] = V.m_v[1];
            m_v[2] = V.m_v[2];
        }
        public Vector3D Clone() { return new Vector3D(this); }

        /// <summary>
        /// Deserialization constructor: the key names must match those written by GetObjectData.
        /// </summary>
        public Vector3D(SerializationInfo info, StreamingContext context)
        {
            m_v = new double[3];
            m_v[0] = info.GetDouble("X");
            m_v[1] = info.GetDouble("Y");
            m_v[2] = info.GetDouble("Z");
        }
        #endregion

        #region functions
        public double Magnitude()
        {
            return Math.Sqrt(m_v[0] * m_v[0] + m_v[1] * m_v[1] + m_v[2] * m_v[2]);
        }
        /// <summary>
        /// Scales in place to length 1. A zero vector is left unchanged rather than divided by
        /// zero.
        /// </summary>
        public void Normalize()
        {
            double m = Magnitude();
            if (m > 0.0)
            {
                m_v[0] /= m;
                m_v[1] /= m;
                m_v[2] /= m; 
            }
        }
        /// <summary>
        /// Inverse of the azimuth/elevation constructor: elevation is in [−π/2, π/2] and azimuth in
        /// [−π, π]. Example: (0, 3, 4) gives radius 5, elevation asin(0.8) ≈ 0.927 and azimuth π/2.
        /// A zero vector gives all zeros.
        /// </summary>
        public void GetSphericalCoordinates(out double Radius, out double ElevationInRad, out double AzimuthInRad)
        {
            Radius = this.Magnitude();
            if (Radius > 0.0)
            {
                ElevationInRad = Math.Asin(m_v[2] / Radius);
                AzimuthInRad = Math.Atan2(m_v[1], m_v[0]);
            }
            else { ElevationInRad = 0.0; AzimuthInRad = 0.0; Radius = 0.0; }
        }
        /// <summary>
        /// Radius is the distance from the Z axis. Example: (3, 4, 7) gives radius 5, altitude 7
        /// and azimuth atan2(4, 3) ≈ 0.927.
        /// </summary>
        public void GetCylindricalCoordinates(out double Radius, out double Altitude, out double AzimuthInRad)
        {
            Altitude = m_v[2];

            Radius = Math.Sqrt(m_v[0] * m_v[0] + m_v[1] * m_v[1]);

            AzimuthInRad = Math.Atan2(m_v[1], m_v[0]);
        }

        /// <summary>
        /// Labels the direction the vector is closest to: the axis with the largest absolute
        /// component, or, when diag is true, possibly one of the six planar diagonals. Only a
        /// strictly larger value replaces the current choice, so ties keep the earlier label.
        /// </summary>
        public String GetDescriptiveString(bool diag)
        {
            double max = Math.Abs(m_v[0]);
            String maxstr = "X";

            double val = Math.Abs(m_v[1]);
            if (val > max)
            {
                max = val; maxstr = "Y";
            }
            val = Math.Abs(m_v[2]);
            if (val > max)
            {
                max = val; maxstr = "Z";
            }
            if (diag)
            {
                // R ≈ 1/√2, so each value is the size of the component along a unit diagonal. An N
                // suffix marks the difference diagonal. Example: (1, 1, 0) gives 1.414 > 1, so
                // "XY"; (1, −1, 0) gives "XYN".
                double R = 0.707;
                val = Math.Abs(R * m_v[0] + R * m_v[1]);
                if (val > max)
                {
                    max = val; maxstr = "XY";
                }
                val = Math.Abs(R * m_v[0] - R * m_v[1]);
                if (val > max)
                {
                    max = val; maxstr = "XYN";
                }
                val = Math.Abs(R * m_v[0] + R * m_v[2]);
                if (val > max)
                {
                    max = val; maxstr = "XZ";
                }
                val = Math.Abs(R * m_v[0] - R * m_v[2]);
                if (val > max)
                {
                    max = val; maxstr = "XZN";
                }
                val = Math.Abs(R * m_v[1] + R * m_v[2]);
                if (val > max)
                {
                    max = val; maxstr = "YZ";
                }
                val = Math.Abs(R * m_v[1] - R * m_v[2]);
                if (val > max)
                {
                    max = val; maxstr = "YZN";
                }
            }
            return maxstr;
        }

        #endregion

        #region operator overload
        public static Vector3D operator +(Vector3D A, Vector3D B)
        {
            return new Vector3D(A[0] + B[0], A[1] + B[1], A[2] + B[2]);
        }
        public static Vector3D operator -(Vector3D A, Vector3D B)
        {
            return new Vector3D(A[0] - B[0], A[1] - B[1], A[2] - B[2]);
        }
        /// <summary>
        /// Cross product A × B, perpendicular to both. Example: (1,0,0) ^ (0,1,0) = (0,0,1).
        /// </summary>
        public static Vector3D operator ^(Vector3D A, Vector3D B)
        {
            return new Vector3D(A[1] * B[2] - B[1] * A[2], 
                                A[2] * B[0] - B[2] * A[0],
                                A[0] * B[1] - B[0] * A[1]);
        }
        /// <summary>
        /// Dot product. Like ^, this operator keeps C#'s bitwise precedence, lower than + and *, so
        /// a | b + c parses as a | (b + c).
        /// </summary>
        public static double operator |(Vector3D A, Vector3D B)
        {
            return A[0] * B[0] + A[1] * B[1] + A[2] * B[2];            
        }
        public static Vector3D operator *(double dA, Vector3D B)
        {
            return new Vector3D(dA * B[0], dA * B[1], dA * B[2]);
        }
        public static Vector3D operator *(Vector3D A, double dB)
        { return dB * A; }

        /// <summary>
        /// Multiplies by the reciprocal 1.0 / dB instead of dividing each component.
        /// </summary>
        public static Vector3D operator /(Vector3D A, double dB)
        {
            try
            {
                return (1.0 / dB) * A;
            }
            catch (Exception)
            {
                throw new Exception("Cannot divide by zero");
            }
        }
        #endregion

        #region IO
        /// <summary>
        /// Writes the components under X, Y and Z, the names the serialization constructor reads.
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("X", m_v[0]);
            info.AddValue("Y", m_v[1]);
            info.AddValue("Z", m_v[2]);
        }
        public override string ToString()
        {
            return "[\t" + m_v[0].ToString()
                + " \t" + m_v[1].ToString()
                + " \t" + m_v[2].ToString()
                + "\t]";
        }

        /// <summary>
        /// Applies the numeric format to each component and separates them with "; ", unlike the
        /// tab-separated ToString().
        /// </summary>
        public string ToString(string format)
        {
            return "[ " + m_v[0].ToString(format)
                    + "; " + m_v[1].ToString(format)
                    + "; " + m_v[2].ToString(format)
                    + " ]";
        }
        #endregion 
        #region object methods
        /// <summary>
        /// Exact double comparison per component with no tolerance, so values that differ only by
        /// rounding count as unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null)
            {
                return false;
            }

            // If parameter cannot be cast to Vector3D return false.
            Vector3D p = obj as Vector3D;
            if (p == null)
            {
                return false;
            }

            // Return true if the fields match:
            return (X == p.X) && (Y == p.Y) && (Z == p.Z);
        }
        public bool Equals(Vector3D p)
        {
            // If parameter is null return false:
            if (p == null)
            {
                return false;
            }
            // Return true if the fields match:
            return (X == p.X) && (Y == p.Y) && (Z == p.Z);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        #endregion
    }

}
