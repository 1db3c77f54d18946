/*
 * Computes where a probe tip sits in machine coordinates for a two-axis rotating head at angles A
 * and B, and builds the calibration data that needs. Calibration runs in stages that share
 * instance state: localisation fits circles to five tips to find the head centre and axes; head
 * mapping fits spheres at positions on a cross through the reference angles to get per-angle
 * offsets and rotations; probe setup records a reference tip, then bending vectors, either as one
 * tilt-sorted list (vertical head) or as layered A/B maps (horizontal head). GetQTip combines
 * these results. All of it is saved to a head INI file and a probe INI file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PH10IQIniFile;
using BraveNia;
using System.IO;
using System.Runtime.InteropServices;
using System.Globalization;

namespace PH10IQ
{
    /// <summary>
    /// Class with COM registration enabled.
    /// </summary>
    /// 
    [Serializable]
    [ComVisible(true)]
    [Guid("6BE742E0-CDEC-493A-B755-D5C26986A545")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("Meltazo.PH10IQ")]
    public class PH10IQClass : PH10IQ
    {
        /// <summary>
        /// Static, so every instance of the class shares it: calls that take it are serialized
        /// across all instances, not only within one. The lock is reentrant on the same thread,
        /// which lets locked methods such as SetReferenceTip call other locked methods like
        /// AddTipPosition and getLocalisationCount.
        /// </summary>
        private static readonly object locker = new object();

        private double mAref; //Reference A angle from interface
        private double mBref; //Reference B angle from interface
        /// <summary>
        /// Gravity direction in machine coordinates; the default points down Z. SetGravityVector
        /// normalizes it. CheckOrientation compares it with the head B axis, and the vertical
        /// bending code uses it to split the arm direction into a tilt and a heading.
        /// </summary>
        private Vector3D GravityVector = new Vector3D(0, 0, -1);
        /// <summary>
        /// Added component-wise to every GetQTip result as the last translation; zero until setQH
        /// is called.
        /// </summary>
        private Vector3D vQH = new Vector3D(); //Vector between RH CS and DCC CS
        /// <summary>
        /// Every number written to or read from the INI files uses this culture, whose decimal
        /// separator is a point, so values never clash with the ';' field separator and the files
        /// read the same whatever the machine's regional settings.
        /// </summary>
        private CultureInfo CultureFormat = new CultureInfo("en-GB");
        private IniFile Headfile; //Ini file containing all head informations
        private IniFile ProbeFile; //Ini file containing all probe informations
        /// <summary>
        /// Filled by AddLocalisationTip, which allows at most five tips with distinct (A, B) pairs,
        /// and consumed by ComputeLocalisation; UpdateHeadFile writes it out as Localisation Data
        /// keys Tip 0, Tip 1 and so on.
        /// </summary>
        private List<PH10IQTip> LocalisationTip = new List<PH10IQTip>(); //Tips coordinates for localisation
        /// <summary>
        /// Starts from Init() in the constructor and is replaced by ReadHeadGeometry and
        /// ComputeLocalisation. It supplies the head centre H, the rotation QCMMtoRH from machine
        /// axes into the head frame, and HO4ref, which nearly every calculation here uses.
        /// </summary>
        private PH10IQHeadGeometry HeadGeo; //Head orientation and origin 
        private List<PH10IQTip> HeadMapTipList = new List<PH10IQTip>(); //Tips coordinates for head mapping
        /// <summary>
        /// AddToHeadCSList always inserts the reference position at index 0; CreateMap relies on
        /// that order so that RefQ and RefV are set before any other entry uses them.
        /// </summary>
        private List<PH10IQCS> HeadMapCSList = new List<PH10IQCS>(); //Head CSs from each head mapping position
        private PH10IQCS CurrentHeadPositionCS; //Head CS from a head mapping position
        /// <summary>
        /// AInList holds the A angles already entered on the B = Bref line and BInList the B angles
        /// already entered on the A = Aref line; AddToHeadCSList uses both to refuse a position
        /// entered twice.
        /// </summary>
        private List<double> AInList = new List<double>(); //List of A angle from existing head mapping points
        private List<double> BInList = new List<double>(); //List of B angle from existing head mapping points
        private bool RefEntered; //Variable to detect whether a reference CS has already been entered or not
        /// <summary>
        /// Each entry is either the reference (zero offset, no rotation), a B-only rotation from
        /// the A = Aref line, or an A-only rotation from the B = Bref line. Lookups take the A part
        /// by AAngle and the B part by BAngle with exact equality, and List.Find returns the first
        /// match, so with the reference stored first an angle equal to its reference value resolves
        /// to the reference entry.
        /// </summary>
        private List<PH10IQ_HeadMapValue> HeadMap = new List<PH10IQ_HeadMapValue>(); //Head map containing 62 points
        private Quaternion RefQ = new Quaternion(); //Quaternion that rotates from 0° angle to Ref angle
        private Vector3D RefV = new Vector3D(); //Offset between the spheres at 0° and then Ref angle
        private PH10IQProbeGeometry ProbeGeo; // Contains the reference tip and nmax vector of the probe
        private List<PH10IQTip> PrbBendingTips = new List<PH10IQTip>(); //List of points to calculate bending vectors
        private List<PH10IQ_ProbeMapValue> ProbeMap = new List<PH10IQ_ProbeMapValue>(); //Probe map containing bending vectors
        /// <summary>
        /// Set by SetReferenceTip and SetMapCheckReferenceTip by running the GetQTip chain
        /// backwards from a measured tip; zero until one of them runs.
        /// </summary>
        private Vector3D O4Q0_Ref = new Vector3D(); //Vector from O4 to sphere centre computed from reference point and reference tip
        /// <summary>
        /// Zero until SetReferenceSphere sets it, and reset to zero by LoadHeadFile; it is added to
        /// H whenever a measured tip is turned into a head-frame vector for probe setup.
        /// </summary>
        private Vector3D SphereOffset = new Vector3D(0, 0, 0); //Vector between the head centre and the sphere centre
        /// <summary>
        /// Held in machine coordinates, exactly as passed to SetReferenceTip, not in the head
        /// frame.
        /// </summary>
        private PH10IQTip ReferenceTip = new PH10IQTip(); //Reference tip
        private bool mHeadOnBed; //Variable to know whether the head is on the bed or not
        /// <summary>
        /// Set from the geometry by CheckOrientation or forced by ConfigureForHorizontalUse /
        /// ConfigureForVerticalUse; it selects which bending model ComputeProbeGeometry builds and
        /// which one GetQTip applies.
        /// </summary>
        private bool IsHorizontal; // Variable to know if the system is being used for horizontal moves or not
        /// <summary>
        /// One map per A layer, in ascending A because SortMapPts walks the 7.5° steps upward; each
        /// inner list is sorted by B and padded at both ends for wrap-around.
        /// </summary>
        private List<List<PH10IQ_HorizontalProbeMapValue>> AllMaps = new List<List<PH10IQ_HorizontalProbeMapValue>>(); //List of all horizontal maps
        /// <summary>
        /// Null until SortMapPts assigns it, so CheckPoints and DiscardAllPoints depend on
        /// SortMapPts having run first.
        /// </summary>
        private List<List<PH10IQTip>> AllPts = null; //List of all points collected for all horizontal maps
        private List<PH10IQTip> DiscardedPoints = new List<PH10IQTip>(); //List of points that have been discarded
        /// <summary>
        /// Checked in CheckPoints and again after repeated B values are merged in
        /// ComputeHorizProbeGeometry.
        /// </summary>
        private int MinimumPointsPerLayer = 3; //Required number of points for one A position
        private int MinimumLayerPerMap = 2; //Required number of different A positions

        /// <summary>
        /// Starts with default geometry and no file attached, so setting Aref or Bref and most
        /// methods need LoadHeadFile or CreateHeadFile first.
        /// </summary>
        public PH10IQClass()
        {
            //Initialize geometry using default vectors
            HeadGeo.Init();
        }

        //Set Aref and TipA (must be the same)
        public double Aref
        {
            get { return mAref; }
            // The setter writes through to the head file via UpdateAref, so it needs a head file
            // and saves the value at once under Calibration informations.
            set
            {
                mAref = value;
                UpdateAref();
            }
        }

        //Set Bref and TipB
        public double Bref
        {
            get { return mBref; }
            // Writes through to the head file in the same way as Aref.
            set
            {
                mBref = value;
                UpdateBref();
            }
        }

        //Defines vector between RH CS and DCC CS
        public void setQH(double x, double y, double z)
        {
            // Stores the offset that GetQTip adds to every tip position; it is held in memory only
            // and not written to either file.
            lock (locker)
            {
                vQH = new Vector3D(x, y, z);
            }
        }

        //Gets vector between RH CS and DCC CS
        public void getQH(out double x, out double y, out double z)
        {
            lock (locker)
            {
                x = vQH.X;
                y = vQH.Y;
                z = vQH.Z;
            }
        }

        //=========================================================================================
        //=========================================================================================
        //Method to retrieve tip coordinates in the MCS
        //=========================================================================================
        //=========================================================================================
        public void GetQTip(double A, double B, out double x, out double y, out double z)
        {
            // Returns the machine position of the tip for head angles A and B in degrees: the
            // head-frame sphere centre from the map chain, plus a bending correction when bending
            // data exists, rotated back to machine axes, shifted by H when the head is on the bed,
            // then translated by vQH. It needs a completed localisation, map entries for both
            // angles and O4Q0_Ref from SetReferenceTip.
            lock (locker)
            {
                try
                {
                    int Count;
                    getLocalisationCount(out Count);
                    // A count below 1 means no localisation has been saved to this head file by
                    // ComputeLocalisation.
                    if (Count < 1)
                        throw new Exception(Resource1.NoHeadLocalisation);

                    // Truncates both angles toward zero to one decimal so they can match map
                    // angles by exact equality: 45.37 becomes 45.3 and -45.37 becomes -45.3.
                    // Values are not rounded, so 45.39 also becomes 45.3.
                    int A_int, B_int;
                    A_int = (int)(10 * A);
                    B_int = (int)(10 * B);
                    A = (double)A_int / 10;
                    B = (double)B_int / 10;

                    //Wrap angles to +/- 180
                    A -= (Math.Floor(A / 360)) * 360;
                    // Math.Floor first brings A into [0, 360), then the upper half moves down,
                    // giving (-180, 180]; for example 270 becomes -90 and -190 becomes 170.
                    if (A > 180)
                        A -= 360;

                    // B is rewrapped only when it lies outside (-180, 180], which gives the same
                    // result as always wrapping; for example 540 becomes 180 and -180 becomes 180.
                    if (B > 180 | B <= -180)
                    {
                        B -= (Math.Floor(B / 360)) * 360;
                        if (B > 180)
                            B -= 360;
                    }

                    // Both angles must be present in the map exactly, after truncation and
                    // wrapping.
                    PH10IQ_HeadMapValue RCs_A = HeadMap.Find(e => e.AAngle == A);
                    PH10IQ_HeadMapValue RCs_B = HeadMap.Find(e => e.BAngle == B);

                    // Chain from the angles to the sphere: rotate the reference arm O4Q0_Ref by
                    // the A rotation, add the A offset and HO4ref in the head frame, then rotate
                    // by the B rotation and add the B offset. The A rotation sits inside the B
                    // rotation, so B acts on the result of A.
                    Vector3D vector = RCs_B.V + RCs_B.Q.RotateVector3D(HeadGeo.QCMMtoRH.RotateVector3D(HeadGeo.HO4ref) + RCs_A.V + RCs_A.Q.RotateVector3D(O4Q0_Ref));


                    // Stays zero when no bending data is set, leaving the unbent sphere position
                    // as the result.
                    Vector3D Bending = new Vector3D();
                    //Add bending vector if necessary
                    if (IsHorizontal)
                    {
                        if (AllMaps != null && AllMaps.Count != 0)    //In case of horizontal system, apply bending vector if the maps have been set
                            Bending = GetHorizBendingVector(A, B);
                    }
                    else
                    {
                        if (ProbeGeo.Nmax != null && ProbeGeo.Nmax.Magnitude() != 0)    //In case of vertical system, apply bending vector if the probe has been set
                        {
                            //Compute rotation of O4 vector around gravity vector
                            Vector3D O4vector = (RCs_B.Q * RCs_A.Q).RotateVector3D(O4Q0_Ref);
                            //Rotation angle of O4 vector around gravity vector
                            double beta = Math.Acos((O4vector | HeadGeo.QCMMtoRH.RotateVector3D(GravityVector)) / O4vector.Magnitude());
                            //Projection of O4 vector on horizontal plane
                            Vector3D O4horizontal = O4vector - (O4vector | HeadGeo.QCMMtoRH.RotateVector3D(GravityVector)) * HeadGeo.QCMMtoRH.RotateVector3D(GravityVector);
                            // beta above is the angle between the arm and gravity, both in the
                            // head frame, taking gravity as unit length; an arm pointing straight
                            // along gravity gives beta = 0 and a horizontal arm gives pi/2. Only
                            // the direction of the horizontal projection is needed for phi, hence
                            // the normalization.
                            O4horizontal.Normalize();

                            //Nmax vector
                            Vector3D Nmax = HeadGeo.QCMMtoRH.RotateVector3D(ProbeGeo.Nmax);
                            // Nmax is held in machine coordinates, so it is rotated into the head
                            // frame before it is compared with the arm.
                            Nmax.Normalize();

                            //Angle between O4 vector and Nmax
                            double cosphi = Math.Min(1d, (O4horizontal | Nmax));
                            // cosphi is capped at 1 so rounding just past 1 cannot make Acos
                            // return NaN. The component of the cross product along gravity gives
                            // the sign of the turn from the arm's horizontal heading to Nmax.
                            double sinphi = (O4horizontal ^ Nmax) | HeadGeo.QCMMtoRH.RotateVector3D(GravityVector);
                            // Acos gives the unsigned angle in [0, pi], and the sign of sinphi
                            // makes it a signed heading difference.
                            double phi = Math.Sign(sinphi) * Math.Acos(cosphi);

                            // The bending is looked up by the tilt beta. ComputePrbMap stored each
                            // bending vector after rotating it by +phi about gravity, into the
                            // frame where the arm heading matches Nmax, so rotating by -phi here
                            // turns it back to the arm's actual heading.
                            Bending = GetBendingVector(beta);
                            Bending = (new Quaternion(-phi, HeadGeo.QCMMtoRH.RotateVector3D(GravityVector))).RotateVector3D(Bending);
                        }
                    }

                    // Off the bed only the rotation back to machine axes is applied; on the bed
                    // the head centre H is added as well. ComputeLocalisation also reads HeadOnBed
                    // and negates HO4ref when the head is off the bed.
                    if (!HeadOnBed)
                    {
                        vector = (HeadGeo.QCMMtoRH).Conjugate().RotateVector3D(vector + Bending);
                    }
                    else
                    {
                        vector = HeadGeo.H + (HeadGeo.QCMMtoRH).Conjugate().RotateVector3D(vector + Bending);
                    }

                    // vQH is added last, in machine axes.
                    x = vector.X + vQH.X;
                    y = vector.Y + vQH.Y;
                    z = vector.Z + vQH.Z;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        //=========================================================================================
        //=========================================================================================
        //Method to retrieve head angles in the MCS
        //=========================================================================================
        //=========================================================================================
        public void GetRotationFromReferenceTip(double A, double B, out double x11, out double x12, out double x13,
            out double x21, out double x22, out double x23, out double x31, out double x32, out double x33)
        {
            // Returns the combined head rotation for A and B as a row-major 3×3 matrix, x11 to x13
            // being the first row. It truncates, wraps and looks up the angles as GetQTip does but
            // does not check the localisation count. The rotation is relative to the reference
            // orientation, since each map rotation was stored relative to it.
            lock (locker)
            {
                int A_int, B_int;
                A_int = (int)(10 * A);
                B_int = (int)(10 * B);
                A = (double)A_int / 10;
                B = (double)B_int / 10;

                //Wrap angles to +/- 180
                A -= (Math.Floor(A / 360)) * 360;
                if (A > 180)
                    A -= 360;

                if (B > 180 | B <= -180)
                {
                    B -= (Math.Floor(B / 360)) * 360;
                    if (B > 180)
                        B -= 360;
                }

                PH10IQ_HeadMapValue RCs_A = HeadMap.Find(e => e.AAngle == A);
                PH10IQ_HeadMapValue RCs_B = HeadMap.Find(e => e.BAngle == B);

                // B rotation times A rotation, the same order as GetQTip, so A is applied first.
                Quaternion Orientation = RCs_B.Q * RCs_A.Q;
                Matrix3D Or = Orientation.Matrix3D();

                x11 = Or[0, 0];
                x12 = Or[0, 1];
                x13 = Or[0, 2];

                x21 = Or[1, 0];
                x22 = Or[1, 1];
                x23 = Or[1, 2];

                x31 = Or[2, 0];
                x32 = Or[2, 1];
                x33 = Or[2, 2];

            }
        }


        //=========================================================================================
        //=========================================================================================
        //Set Gravity Vector and update geometry
        //=========================================================================================
        //=========================================================================================
        public void SetGravityVector(double x, double y, double z)
        {
            // Needs a head file because the new vector is saved at once. UpdateHeadFile(false)
            // rewrites the geometry and localisation tips without counting a new localisation, and
            // CheckOrientation then re-derives IsHorizontal, replacing any earlier
            // ConfigureForHorizontalUse or ConfigureForVerticalUse choice.
            lock (locker)
            {
                try
                {
                    if (Headfile != null)
                    {
                        // Normalized so only the direction of the input matters; for example (0,
                        // 0, -9.81) is stored as (0, 0, -1).
                        GravityVector = new Vector3D(x, y, z);
                        GravityVector.Normalize();
                        UpdateHeadFile(false);
                        CheckOrientation();
                    }
                    else
                        throw new Exception(Resource1.NoHeadFile);
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        public void LoadHeadFile(string filepath)
        {
            lock (locker)
            {
                try
                {
                    // Order matters: Aref and Bref are read before LoadHeadMap, which uses them to
                    // put the reference entry first. Each value is the first ';' field under
                    // Calibration informations, and assigning the properties also writes them
                    // straight back to the file.
                    Headfile = new IniFile(filepath);
                    string Aref = Headfile.IniReadValue("Calibration informations", "Aref");
                    string[] Arefvec = Aref.Split(new Char[] { ';' });
                    this.Aref = 0;
                    if (Arefvec[0] != "")
                        this.Aref = Convert.ToDouble(Arefvec[0], CultureFormat);
                    string Bref = Headfile.IniReadValue("Calibration informations", "Bref");
                    string[] Brefvec = Bref.Split(new Char[] { ';' });
                    this.Bref = 0;
                    if (Brefvec[0] != "")
                        this.Bref = Convert.ToDouble(Brefvec[0], CultureFormat);
                    // ReadHeadGeometry also re-reads gravity and re-runs CheckOrientation, so the
                    // orientation is re-detected on every load.
                    ReadHeadGeometry();
                    LoadHeadMap();
                    // Any sphere offset set by SetReferenceSphere belonged to the previous head
                    // state and is cleared.
                    SphereOffset = new Vector3D();
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        public void LoadPrbFile(string filepath)
        {
            lock (locker)
            {
                try
                {
                    // Needs a head file with at least one localisation and a head map loaded
                    // first, because ReadProbeGeometry calls SetReferenceTip when a reference tip
                    // is stored. The vertical map and the horizontal maps are both loaded,
                    // whatever the current orientation.
                    ProbeFile = new IniFile(filepath);
                    ReadProbeGeometry();
                    LoadBendingMap();
                    LoadHorizontalProbeMap(filepath);

                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        public void CreatePrbFile(string filepath)
        {
            lock (locker)
            {
                // File.CreateText creates or empties the file at this path; the writer is closed
                // at once so the INI wrapper can use the file. Nothing is written yet, and the
                // in-memory probe geometry and maps stay as they were.
                StreamWriter stwr = File.CreateText(filepath);
                stwr.Close();
                ProbeFile = new IniFile(filepath);
            }
        }

        public void CreateHeadFile(string filepath)
        {
            lock (locker)
            {
                // Empties or creates the file at the path and fills it with zeroed defaults
                // through InitHeadFile; the in-memory geometry and head map are not reloaded from
                // it.
                StreamWriter stwr = File.CreateText(filepath);
                stwr.Close();
                Headfile = new IniFile(filepath);
                InitHeadFile();
            }
        }

        private void InitHeadFile()
        {
            // Writes the layout that ReadHeadGeometry and LoadHeadMap expect: three fields per
            // vector and four for the orientation quaternion. The vector Aref written under Head
            // localisation is separate from the scalar Aref angle kept under Calibration
            // informations.
            Headfile.IniWriteValue("Head localisation", "Head centre", "0" + ";" + "0" + ";" + "0");
            Headfile.IniWriteValue("Head localisation", "Head orientation", "0" + ";" + "0" + ";" + "0" + ";" + "0");
            Headfile.IniWriteValue("Head localisation", "Aref", "0" + ";" + "0" + ";" + "0");
            Headfile.IniWriteValue("Head localisation", "B", "0" + ";" + "0" + ";" + "0");
            Headfile.IniWriteValue("Head localisation", "HO4ref", "0" + ";" + "0" + ";" + "0");
            Headfile.IniWriteValue("Head localisation", "Gravity vector", GravityVector.X.ToString(CultureFormat) + ";" + GravityVector.Y.ToString(CultureFormat) + ";" + GravityVector.Z.ToString(CultureFormat));
            Headfile.IniWriteValue("Head localisation", "HO4", "0");
            // Exactly 62 placeholder map entries, keyed Map position 1 to 62, the count that
            // LoadHeadMap and SaveMap read and write; each holds B;A;Vx;Vy;Vz;W;Ux;Uy;Uz.
            for (int i = 0; i < 62; i++)
            {
                Headfile.IniWriteValue("Head map", "Map position " + (i + 1).ToString(CultureFormat), "0" + ";" + "0" + ";" + "0" + ";" + "0" + ";" + "0" + ";" + "0" + ";" + "0" + ";" + "0" + ";" + "0");
            }
            // A count of 0 marks the head as not localised, which makes GetQTip, SetReferenceTip,
            // AddTipPosition, ComputeProbeGeometry and SetReferenceSphere throw until
            // ComputeLocalisation saves a result.
            Headfile.IniWriteValue("Head localisation", "Count", "0");
            UpdateLocalisationTime();
        }

        public void getLocalisationHeadAngle(int index, out double A, out double B)
        {
            lock (locker)
            {
                try
                {
                    if (Headfile != null)
                    {
                        // index is one-based while UpdateHeadFile writes keys from Tip 0, hence
                        // index - 1: index 1 reads Tip 0. Fields are stored B first, so A comes
                        // from field 1 and B from field 0.
                        string anglestring = Headfile.IniReadValue("Localisation Data", "Tip " + (index - 1).ToString(CultureFormat));
                        string[] Angles = anglestring.Split(new Char[] { ';' });
                        A = Convert.ToDouble(Angles[1], CultureFormat);
                        B = Convert.ToDouble(Angles[0], CultureFormat);
                    }
                    else
                        throw new Exception(Resource1.NoHeadFile);
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        public void getLocalisationCount(out int Count)
        {
            lock (locker)
            {
                try
                {
                    if (Headfile != null)
                    {
                        // Only the first ';' field is used as the count.
                        string stringwithcount = Headfile.IniReadValue("Head localisation", "Count");
                        string[] countint = stringwithcount.Split(new Char[] { ';' });
                        Count = Convert.ToInt32(countint[0]);
                    }
                    else
                        throw new Exception(Resource1.NoHeadFile);
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        public void getLocalisationDateTime(out string LocDateTime)
        {
            lock (locker)
            {
                try
                {
                    if (Headfile != null)
                    {
                        // Returns the stamp as stored text, written by UpdateLocalisationTime with
                        // CultureFormat.
                        string stringwithdatetime = Headfile.IniReadValue("Head localisation", "DateTime");
                        string[] datetime = stringwithdatetime.Split(new Char[] { ';' });
                        LocDateTime = datetime[0];
                    }
                    else
                        throw new Exception(Resource1.NoHeadFile);
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        public void ResetLocalisationCount()
        {
            try
            {
                // Only the counter is zeroed; geometry, map and localisation tips in the file are
                // kept, but every method that checks the count refuses to run until the next
                // ComputeLocalisation increments it.
                if (Headfile != null)
                    Headfile.IniWriteValue("Head localisation", "Count", "0");
                else
                    throw new Exception(Resource1.NoHeadFile);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Rebuilds HeadGeo from the head file. The Head orientation string is only checked for at
        /// least four fields; the geometry is built from the A reference axis, the B axis, the head
        /// centre and HO4ref. Gravity is taken as written, without normalizing, and
        /// CheckOrientation then sets IsHorizontal and throws if the B axis is zero.
        /// </summary>
        private void ReadHeadGeometry()
        {
            //Read the strings containing head geometry
            string HG = Headfile.IniReadValue("Head localisation", "Head centre");
            string HO = Headfile.IniReadValue("Head localisation", "Head orientation");
            string AR = Headfile.IniReadValue("Head localisation", "Aref");
            string B = Headfile.IniReadValue("Head localisation", "B");
            string HO4 = Headfile.IniReadValue("Head localisation", "HO4ref");
            string Grav = Headfile.IniReadValue("Head localisation", "Gravity vector");

            //Convert the strings into vectors
            string[] HCentre = HG.Split(new Char[] { ';' });
            string[] HOrient = HO.Split(new Char[] { ';' });
            string[] ARef = AR.Split(new Char[] { ';' });
            string[] BDir = B.Split(new Char[] { ';' });
            string[] HO4_string = HO4.Split(new Char[] { ';' });
            string[] Gri = Grav.Split(new Char[] { ';' });

            // A vector with fewer fields than expected rejects the whole file with the HeadGeo
            // message before any value is parsed.
            if ((HO4_string.Length < 3) | (BDir.Length < 3) | (ARef.Length < 3) | (HCentre.Length < 3) | (HOrient.Length < 4) | (Gri.Length < 3))
            {
                throw new Exception(Resource1.HeadGeo);
            }
            else
            {
                // Constructor arguments are, in order, the A reference axis, the B axis, the head
                // centre and HO4ref.
                HeadGeometry = new PH10IQHeadGeometry(new Vector3D(Convert.ToDouble(ARef[0], CultureFormat), Convert.ToDouble(ARef[1], CultureFormat), Convert.ToDouble(ARef[2], CultureFormat)),
                                                     new Vector3D(Convert.ToDouble(BDir[0], CultureFormat), Convert.ToDouble(BDir[1], CultureFormat), Convert.ToDouble(BDir[2], CultureFormat)),
                                                     new Vector3D(Convert.ToDouble(HCentre[0], CultureFormat), Convert.ToDouble(HCentre[1], CultureFormat), Convert.ToDouble(HCentre[2], CultureFormat)),
                                                     new Vector3D(Convert.ToDouble(HO4_string[0], CultureFormat), Convert.ToDouble(HO4_string[1], CultureFormat), Convert.ToDouble(HO4_string[2], CultureFormat)));
            }

            // Read after the geometry is built so CheckOrientation compares the new gravity with
            // the new B axis.
            GravityVector = new Vector3D(Convert.ToDouble(Gri[0], CultureFormat), Convert.ToDouble(Gri[1], CultureFormat), Convert.ToDouble(Gri[2], CultureFormat));
            CheckOrientation();
        }

        /// <summary>
        /// Both keys are optional: an empty reference tip leaves ReferenceTip and O4Q0_Ref as they
        /// are, and an empty normal vector leaves ProbeGeo.Nmax as it is.
        /// </summary>
        private void ReadProbeGeometry()
        {
            //Read the strings containing probe geometry
            string RT = ProbeFile.IniReadValue("Reference geometry", "Reference tip");
            string NV = ProbeFile.IniReadValue("Reference geometry", "Normal vector");

            //Convert the strings into vectors
            if (RT != "")
            {
                string[] vec_RT = RT.Split(new Char[] { ';' });
                // Fields are B;A;x;y;z, so A is field 1 and B field 0. SetReferenceTip re-derives
                // O4Q0_Ref from the current head map, restarts the bending-tip list with this tip,
                // and writes the tip back to the probe file.
                SetReferenceTip(Convert.ToDouble(vec_RT[1], CultureFormat), Convert.ToDouble(vec_RT[0], CultureFormat), Convert.ToDouble(vec_RT[2], CultureFormat), Convert.ToDouble(vec_RT[3], CultureFormat), Convert.ToDouble(vec_RT[4], CultureFormat));
                ProbeGeo.Reference = ReferenceTip;
            }
            if (NV != "")
            {
                string[] Normal = NV.Split(new Char[] { ';' });
                double x = 0;
                double y = 0;
                double z = 0;
                // A normal vector without exactly three fields, or with fields that fail to parse,
                // leaves zeros; a zero Nmax makes GetQTip skip the vertical bending correction.
                if (Normal.Length == 3)
                {
                    double.TryParse(Normal[0], NumberStyles.Any, CultureFormat, out x);
                    double.TryParse(Normal[1], NumberStyles.Any, CultureFormat, out y);
                    double.TryParse(Normal[2], NumberStyles.Any, CultureFormat, out z);
                }
                ProbeGeo.Nmax = new Vector3D(x, y, z);
            }
        }

        //Load the head map from head ini file to make sure that the list is up to date
        private void LoadHeadMap()
        {
            // Reads 62 entries in the B;A;Vx;Vy;Vz;W;Ux;Uy;Uz layout. In the file the quaternion's
            // W comes before its vector part, while the constructor takes the vector part first,
            // hence fields 6 to 8 and then field 5.
            HeadMap.Clear();
            for (int i = 0; i < 62; i++)
            {
                string stringwithvalue = Headfile.IniReadValue("Head map", "Map position " + (i + 1).ToString(CultureFormat));
                string[] mapvalues = stringwithvalue.Split(new Char[] { ';' });

                PH10IQ_HeadMapValue mapvalue = new PH10IQ_HeadMapValue();
                mapvalue.BAngle = Convert.ToDouble(mapvalues[0], CultureFormat);
                mapvalue.AAngle = Convert.ToDouble(mapvalues[1], CultureFormat);
                mapvalue.V = new Vector3D(Convert.ToDouble(mapvalues[2], CultureFormat), Convert.ToDouble(mapvalues[3], CultureFormat), Convert.ToDouble(mapvalues[4], CultureFormat));
                mapvalue.Q = new Quaternion(new Vector3D(Convert.ToDouble(mapvalues[6], CultureFormat), Convert.ToDouble(mapvalues[7], CultureFormat), Convert.ToDouble(mapvalues[8], CultureFormat)), Convert.ToDouble(mapvalues[5], CultureFormat));

                // Uses the Aref and Bref properties, which LoadHeadFile sets before this runs;
                // only an entry stored with exactly those values moves to the front.
                if (mapvalue.AAngle == Aref & mapvalue.BAngle == Bref) //put the point at 0 in reference point, to be sure that object equals Head offset 
                    HeadMap.Insert(0, mapvalue);
                else
                    HeadMap.Add(mapvalue);
            }
        }

        //Load the probe map from probe ini file to make sure that the list is up to date
        private void LoadBendingMap()
        {
            // An empty or unparsable count leaves the map empty. Only entries up to the stored
            // count are read, and the list is sorted by alpha because GetBendingVector walks it in
            // order.
            ProbeMap.Clear();
            string number_of_positions = ProbeFile.IniReadValue("Probe map", "Number of positions");
            if (number_of_positions != "")
            {
                string[] number_of_positions_extracted = number_of_positions.Split(new Char[] { ';' });

                int count = 0;
                int.TryParse(number_of_positions_extracted[0], NumberStyles.Any, CultureFormat, out count);
                for (int i = 0; i < count; i++)
                {
                    string stringwithvalue = ProbeFile.IniReadValue("Probe map", "Map position " + (i + 1).ToString(CultureFormat));
                    string[] mapvalues = stringwithvalue.Split(new Char[] { ';' });

                    // Each line is alpha;x;y;z, alpha being the tilt in radians that ComputePrbMap
                    // stored.
                    BraveNia.Vector3D BendingVector = new Vector3D(Convert.ToDouble(mapvalues[1], CultureFormat), Convert.ToDouble(mapvalues[2], CultureFormat), Convert.ToDouble(mapvalues[3], CultureFormat));

                    PH10IQ_ProbeMapValue mapvalue = new PH10IQ_ProbeMapValue(Convert.ToDouble(mapvalues[0], CultureFormat), BendingVector);
                    ProbeMap.Add(mapvalue);
                }
                ReorderProbeMap();
            }
        }

        //Update reference A angle in head file
        private void UpdateAref()
        {
            // Stored as a single value, which LoadHeadFile reads back as the first ';' field.
            Headfile.IniWriteValue("Calibration informations", "Aref", mAref.ToString(CultureFormat));
        }

        //Update reference B angle in head file
        private void UpdateBref()
        {
            Headfile.IniWriteValue("Calibration informations", "Bref", mBref.ToString(CultureFormat));
        }

        //Increment number of localisations
        private void IncrementLocalisation()
        {
            // Read-modify-write of the counter, for example 2 becomes 3; UpdateHeadFile is its
            // only caller, and only when a localisation is being saved.
            try
            {
                if (Headfile != null)
                {
                    string stringwithcount = Headfile.IniReadValue("Head localisation", "Count");
                    string[] countint = stringwithcount.Split(new Char[] { ';' });
                    int count = Convert.ToInt32(countint[0]);
                    count++;
                    Headfile.IniWriteValue("Head localisation", "Count", count.ToString(CultureFormat));
                }
                else
                    throw new Exception(Resource1.NoHeadFile);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        //Update date and time of localisation
        private void UpdateLocalisationTime()
        {
            try
            {
                if (Headfile != null)
                {
                    Headfile.IniWriteValue("Head localisation", "DateTime", DateTime.Now.ToString(CultureFormat));
                }
                else
                    throw new Exception(Resource1.NoHeadFile);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        //Update head ini file
        private void UpdateHeadFile(bool Localisation)
        {
            // Does nothing without a head file. Localisation Data keys are written from Tip 0,
            // matching getLocalisationHeadAngle's index - 1. With Localisation true it also
            // increments the count and stamps the time; SetGravityVector passes false so saving a
            // new gravity does not count as a localisation.
            if (Headfile != null)
            {
                Headfile.IniWriteValue("Head localisation", "Head centre", HeadGeo.H.X.ToString(CultureFormat) + ";" + HeadGeo.H.Y.ToString(CultureFormat) + ";" + HeadGeo.H.Z.ToString(CultureFormat));
                Headfile.IniWriteValue("Head localisation", "Head orientation", HeadGeo.QCMMtoRH.W.ToString(CultureFormat) + ";" + HeadGeo.QCMMtoRH.U.X.ToString(CultureFormat) + ";" + HeadGeo.QCMMtoRH.U.Y.ToString(CultureFormat) + ";" + HeadGeo.QCMMtoRH.U.Z.ToString(CultureFormat));
                Headfile.IniWriteValue("Head localisation", "Aref", HeadGeo.Aref.X.ToString(CultureFormat) + ";" + HeadGeo.Aref.Y.ToString(CultureFormat) + ";" + HeadGeo.Aref.Z.ToString(CultureFormat));
                Headfile.IniWriteValue("Head localisation", "B", HeadGeo.B.X.ToString(CultureFormat) + ";" + HeadGeo.B.Y.ToString(CultureFormat) + ";" + HeadGeo.B.Z.ToString(CultureFormat));
                Headfile.IniWriteValue("Head localisation", "HO4ref", HeadGeo.HO4ref.X.ToString(CultureFormat) + ";" + HeadGeo.HO4ref.Y.ToString(CultureFormat) + ";" + HeadGeo.HO4ref.Z.ToString(CultureFormat));
                Headfile.IniWriteValue("Head localisation", "Gravity vector", GravityVector.X.ToString(CultureFormat) + ";" + GravityVector.Y.ToString(CultureFormat) + ";" + GravityVector.Z.ToString(CultureFormat));
                // HO4 is the length of HO4ref; ReadHeadGeometry reads the HO4ref vector, not this
                // length.
                Headfile.IniWriteValue("Head localisation", "HO4", HeadGeo.HO4ref.Magnitude().ToString(CultureFormat));
                int i = 0; //indexation of tips in head ini file

                //Write each localisation tips used for localisation in head ini file
                foreach (var element in LocalisationTip)
                {
                    Headfile.IniWriteValue("Localisation Data", "Tip " + i.ToString(CultureFormat), element.BAngle.ToString(CultureFormat) + ";" + element.AAngle.ToString(CultureFormat) + ";" + element.Tip.X.ToString(CultureFormat) + ";" + element.Tip.Y.ToString(CultureFormat) + ";" + element.Tip.Z.ToString(CultureFormat));
                    i++;
                }

                if (Localisation)
                {
                    IncrementLocalisation();
                    UpdateLocalisationTime();
                }
            }
        }

        //Update prb ini file
        private void UpdateReferenceTip()
        {
            // Written as B;A;x;y;z in machine coordinates, the layout ReadProbeGeometry parses.
            ProbeFile.IniWriteValue("Reference geometry", "Reference tip", ReferenceTip.BAngle.ToString(CultureFormat) + ";" + ReferenceTip.AAngle.ToString(CultureFormat) + ";" + ReferenceTip.Tip.X.ToString(CultureFormat) + ";" + ReferenceTip.Tip.Y.ToString(CultureFormat) + ";" + ReferenceTip.Tip.Z.ToString(CultureFormat));
        }

        private void UpdateProbeGeometry()
        {

            // The horizontal branch writes only the reference tip; the vertical branch writes Nmax
            // too, which ReadProbeGeometry needs to enable bending in GetQTip.
            if (IsHorizontal)
            {

                ProbeFile.IniWriteValue("Reference geometry", "Reference tip", ProbeGeo.Reference.BAngle.ToString(CultureFormat) + ";" + ProbeGeo.Reference.AAngle.ToString(CultureFormat) + ";" + ProbeGeo.Reference.Tip.X.ToString(CultureFormat) + ";" + ProbeGeo.Reference.Tip.Y.ToString(CultureFormat) + ";" + ProbeGeo.Reference.Tip.Z.ToString(CultureFormat));
            }
            else
            {
                ProbeFile.IniWriteValue("Reference geometry", "Normal vector", ProbeGeo.Nmax.X.ToString(CultureFormat) + ";" + ProbeGeo.Nmax.Y.ToString(CultureFormat) + ";" + ProbeGeo.Nmax.Z.ToString(CultureFormat));
                ProbeFile.IniWriteValue("Reference geometry", "Reference tip", ProbeGeo.Reference.BAngle.ToString(CultureFormat) + ";" + ProbeGeo.Reference.AAngle.ToString(CultureFormat) + ";" + ProbeGeo.Reference.Tip.X.ToString(CultureFormat) + ";" + ProbeGeo.Reference.Tip.Y.ToString(CultureFormat) + ";" + ProbeGeo.Reference.Tip.Z.ToString(CultureFormat));
            }
        }

        //Update prb ini file
        private void UpdateProbeMap()
        {
            //Write map values in ini file
            int i = 0;
            // Keys are one-based and the count is written last; entries past the new count left by
            // an older, longer map stay in the file, but LoadBendingMap reads only up to the
            // count.
            foreach (var element in ProbeMap)
            {
                ProbeFile.IniWriteValue("Probe map", "Map position " + (i + 1).ToString(CultureFormat), element.alpha.ToString(CultureFormat) + ";" + element.BendingVector.X.ToString(CultureFormat) + ";" + element.BendingVector.Y.ToString(CultureFormat) + ";" + element.BendingVector.Z.ToString(CultureFormat));
                i++;
            }
            ProbeFile.IniWriteValue("Probe map", "Number of positions", ProbeMap.Count.ToString(CultureFormat));
        }

        //set the bar code on the head
        public void SetHeadSerialNumber(string SerialNumber)
        {
            // Stored as given under Calibration informations; a head file must be attached.
            Headfile.IniWriteValue("Calibration informations", "Head serial number", SerialNumber);
        }

        //=========================================================================================
        //=========================================================================================
        //Localisation methods
        //=========================================================================================
        //=========================================================================================

        ////=========================================================================================
        ////Return the head geometry used by PH10IQ
        ////=========================================================================================
        public PH10IQHeadGeometry HeadGeometry
        {
            // Setting it replaces the geometry used everywhere without writing the file or
            // re-running CheckOrientation.
            get { return HeadGeo; }
            set { HeadGeo = value; }
        }

        //Add a tip coordinates to list in SI to perform localisation
        public void AddLocalisationTip(double x, double y, double z, double A, double B)
        {
            // Collects tips in machine coordinates for ComputeLocalisation. A sixth tip and a
            // second tip at the same (A, B) pair are both refused.
            lock (locker)
            {
                try
                {
                    int A_int, B_int;
                    // Truncation to one decimal and wrapping match GetQTip, so these angles later
                    // compare equal by exact equality.
                    A_int = (int)(10 * A);
                    B_int = (int)(10 * B);
                    A = (double)A_int / 10;
                    B = (double)B_int / 10;

                    //Wrap angles to +/- 180
                    A -= (Math.Floor(A / 360)) * 360;
                    if (A > 180)
                        A -= 360;

                    B -= (Math.Floor(B / 360)) * 360;
                    if (B > 180)
                        B -= 360;

                    // Five is what ComputeLocalisation uses: three tips sharing one A and three
                    // sharing one B, one tip belonging to both sets.
                    if (LocalisationTip.Count == 5)
                        throw new Exception(Resource1.EnoughLocData);

                    PH10IQTip Tip = new PH10IQTip(x, y, z, A, B);
                    foreach (PH10IQTip tip in LocalisationTip) //In case the tip coordinates are already in the list, do not add it
                    {
                        if (tip.AAngle == Tip.AAngle & tip.BAngle == Tip.BAngle)
                            throw new Exception(Resource1.LocAdded);
                    }

                    LocalisationTip.Add(Tip);
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        ////=========================================================================================
        ////Resets the list in SI
        ////Uses: before starting head localisation - if problem 
        ////=========================================================================================
        public void ResetLocalisationData()
        {
            lock (locker)
            {
                LocalisationTip.Clear();
            }
        }

        ////=========================================================================================
        //// Computes the offset from the old to the new head
        ////=========================================================================================
        public void ComputeLocalisation()
        {
            // Finds the A shared by three tips and the B shared by three tips, fits a circle to
            // each triple and builds HeadGeo from the two circles. Checking only the first three
            // tips is enough: with five tips at most two lie outside either triple, so one of the
            // first three belongs to it. The local Aref and Bref shadow the properties, so the
            // stored reference angles do not change.
            lock (locker)
            {
                try
                {
                    //Find the combination with the same A and same B of the 5 tips in the list
                    List<double> ListA = new List<double>();
                    List<double> ListB = new List<double>();
                    foreach (PH10IQTip tip in LocalisationTip)
                    {
                        ListA.Add(tip.AAngle);
                        ListB.Add(tip.BAngle);
                    }
                    // 10000 marks "not found"; no wrapped angle exceeds 180, so anything above 200
                    // means no angle occurred exactly three times.
                    double Aref = 10000;
                    double Bref = 10000;
                    for (int i = 0; i < 3; i++)
                    {
                        List<double> As = ListA.FindAll(k => k == ListA[i]);
                        List<double> Bs = ListB.FindAll(k => k == ListB[i]);
                        // The count must be exactly three: A values 0, 0, 0, 90, -90 give Aref =
                        // 0, while four equal A values match nothing and the call throws
                        // WrongPositions.
                        if (As.Count == 3)
                            Aref = ListA[i];
                        if (Bs.Count == 3)
                            Bref = ListB[i];
                    }
                    if (Aref > 200 | Bref > 200)
                        throw new Exception(Resource1.WrongPositions);
                    else
                    {
                        // Tips in CircleATips share A and differ only by the B rotation; tips in
                        // CircleBTips share B and differ only by the A rotation.
                        List<PH10IQTip> CircleATips = new List<PH10IQTip>();
                        List<PH10IQTip> CircleBTips = new List<PH10IQTip>();
                        foreach (PH10IQTip tip in LocalisationTip)
                        {
                            if (tip.AAngle == Aref)
                                CircleATips.Add(tip);
                            if (tip.BAngle == Bref)
                                CircleBTips.Add(tip);
                        }
                        //Compute centre of the two circles
                        CircleLocalisation CircleA = new CircleLocalisation(CircleATips);
                        CircleA.Compute();
                        CircleLocalisation CircleB = new CircleLocalisation(CircleBTips);
                        CircleB.Compute();
                        //Find head geometry
                        HeadGeo = new PH10IQHeadGeometry(CircleB, CircleA);
                        //if the head is on the spindle
                        if (!HeadOnBed)
                            HeadGeo.HO4ref *= -1;
                        // HeadOnBed must be set before this call, since the sign of HO4ref depends
                        // on it. CheckOrientation then re-derives IsHorizontal, and
                        // UpdateHeadFile(true) saves the geometry and the tips, increments the
                        // count and stamps the time.
                        CheckOrientation();
                        UpdateHeadFile(true);
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        ////=========================================================================================
        //// Find head orientation 
        ////=========================================================================================
        public void ComputeHeadCS()
        {
            // Delegates to the geometry; nothing is saved.
            HeadGeo.ComputeCS();
        }

        //Return the head CS found from head localisation
        public PH10IQCS CurrentR5InRH
        {
            get
            {
                // Returns the coordinate system from the latest ComputeMapValue; it stays unset
                // until that has run.
                return CurrentHeadPositionCS;
            }
        }

        //=========================================================================================
        //=========================================================================================
        //Head Mapping methods
        //=========================================================================================
        //=========================================================================================


        //=========================================================================================
        // Add tips for mapping which position is right (needs to know head geometry)
        //=========================================================================================
        public void AddMapTip(double A, double B, double x, double y, double z)
        {
            // Collects up to four tips, all at the same (A, B), for one head-map position. Angles
            // are wrapped to (-180, 180] but not truncated, so they must already equal the values
            // used for Aref, Bref and the map.
            try
            {
                //Wrap angles to +/- 180
                A -= (Math.Floor(A / 360)) * 360;
                if (A > 180)
                    A -= 360;

                B -= (Math.Floor(B / 360)) * 360;
                if (B > 180)
                    B -= 360;

                if (HeadMapTipList.Count == 4)
                    throw new Exception(Resource1.EnoughTips);
                // Every later tip must repeat the first tip's angles, otherwise NotSameAB is
                // thrown.
                if (HeadMapTipList.Count != 0)
                {
                    double Angle_A = HeadMapTipList[0].AAngle;
                    double Angle_B = HeadMapTipList[0].BAngle;
                    if ((Angle_A != A) | (Angle_B != B))
                        throw new Exception(Resource1.NotSameAB);
                }

                PH10IQTip Tip = new PH10IQTip(x, y, z, A, B);
                HeadMapTipList.Add(Tip);

            }
            catch (Exception e)
            {
                throw e;
            }
        }

        //=========================================================================================
        // Reset tip list if needed
        //=========================================================================================
        public void ResetHeadMapTipList()
        {
            HeadMapTipList.Clear();
        }

        //=========================================================================================
        //=========================================================================================
        // Compute current position from the list
        //=========================================================================================
        //=========================================================================================
        public void ComputeMapValue()
        {
            // Turns the collected tips into head-frame vectors, fits a sphere through them and
            // records its centre and axes as the coordinate system for the tips' (A, B). The tip
            // list is not cleared here, so ResetHeadMapTipList has to be called before collecting
            // the next position. At least one tip is needed, since the angles come from the first.
            try
            {
                List<PH10IQTip> TipListMap = new List<PH10IQTip>();

                foreach (PH10IQTip tip in HeadMapTipList)
                {
                    PH10IQTip tiptemp = new PH10IQTip();
                    // Off the bed the difference is H minus tip, on the bed tip minus H, the same
                    // sign choice as SetReferenceTip; the result is rotated into the head frame.
                    if (!HeadOnBed) //Compute R5 referential difference between head centre and tip
                        tiptemp.Tip = (HeadGeo.QCMMtoRH).RotateVector3D(HeadGeo.H - tip.Tip);
                    else
                        tiptemp.Tip = (HeadGeo.QCMMtoRH).RotateVector3D(tip.Tip - HeadGeo.H);

                    TipListMap.Add(tiptemp);
                }

                SphereLocalisation Sphere = new SphereLocalisation(TipListMap);
                Sphere.Compute();
                // The coordinate system carries the first tip's angles, which AddMapTip ensures
                // all tips share.
                CurrentHeadPositionCS = new PH10IQCS(Sphere.Centre, Sphere.Xaxis, Sphere.Yaxis, Sphere.Zaxis, HeadMapTipList[0].AAngle, HeadMapTipList[0].BAngle);

                // Registration can throw for a repeated or off-cross position after
                // CurrentHeadPositionCS has already been replaced.
                AddToHeadCSList();
            }
            catch (Exception)
            {
                throw;
            }
        }

        //=========================================================================================
        //=========================================================================================
        // Add point to the list of head CS
        //=========================================================================================
        //=========================================================================================
        private void AddToHeadCSList()
        {
            // Accepts only positions on a cross through the reference: the reference itself once,
            // positions with A = Aref (each B once) and positions with B = Bref (each A once).
            // With Aref = 0 and Bref = 0, (0, 90) goes to BInList, (45, 0) to AInList and (45, 90)
            // throws InvalidMapValue.
            double A = CurrentHeadPositionCS.AAngle;
            double B = CurrentHeadPositionCS.BAngle;
            // Placing the reference at index 0 is what CreateMap depends on.
            if (A == Aref & B == Bref)
            {
                if (RefEntered)
                    throw new Exception(Resource1.ExistingMapValue);
                else
                {
                    RefEntered = true;
                    HeadMapCSList.Insert(0, CurrentHeadPositionCS);
                }
            }
            else if (A == Aref)
            {
                if (BInList.Contains(B))
                    throw new Exception(Resource1.ExistingMapValue);
                else
                {
                    BInList.Add(B);
                    HeadMapCSList.Add(CurrentHeadPositionCS);
                }
            }
            else if (B == Bref)
            {
                if (AInList.Contains(A))
                    throw new Exception(Resource1.ExistingMapValue);
                else
                {
                    AInList.Add(A);
                    HeadMapCSList.Add(CurrentHeadPositionCS);
                }
            }
            else
                throw new Exception(Resource1.InvalidMapValue);
        }

        //=========================================================================================
        //=========================================================================================
        // Create head map from the list of CS and ref offset and rotation
        //=========================================================================================
        //=========================================================================================
        public void CreateMap()
        {
            // Converts each fitted coordinate system into a map entry relative to the reference
            // and writes it as Map position i + 1. The reference must have been entered, since it
            // sits at index 0 and sets RefQ and RefV before the loop reaches the other entries.
            // With fewer than 62 positions, HeadMap holds fewer entries and the higher file keys
            // keep their old values.
            HeadMap.Clear();

            for (int i = 0; i < HeadMapCSList.Count; i++)
            {
                double A = HeadMapCSList[i].AAngle;
                double B = HeadMapCSList[i].BAngle;
                PH10IQ_HeadMapValue RCs = new PH10IQ_HeadMapValue();

                if (A == Aref & B == Bref)
                {
                    RCs.AAngle = A;
                    RCs.BAngle = B;
                    RCs.V = new Vector3D(); //Zero offset at ref
                    RCs.Q = new Quaternion(); //No rotation at ref
                    // RefQ undoes the reference orientation, so Q_i * RefQ below is each
                    // position's rotation relative to the reference; RefV is chosen so that HO4ref
                    // plus RefV, in the head frame, is the reference sphere centre.
                    RefQ = HeadMapCSList[i].Q.Conjugate(); //Store reference rotation
                    RefV = HeadMapCSList[i].V - HeadGeo.QCMMtoRH.RotateVector3D(HeadGeo.HO4ref); //Store reference offset
                }
                else if (A == Aref)
                {
                    RCs.AAngle = A;
                    RCs.BAngle = B;
                    RCs.Q = HeadMapCSList[i].Q * RefQ;
                    // On the A = Aref line only the B rotation acts, so the whole reference arm
                    // HO4ref + RefV is rotated by Q and the remainder becomes V. GetQTip then
                    // gives back the fitted centre: with the reference as the A entry and O4Q0_Ref
                    // equal to RefV, V + Q(HO4ref + RefV) equals the centre.
                    RCs.V = HeadMapCSList[i].V - RCs.Q.RotateVector3D(HeadGeo.QCMMtoRH.RotateVector3D(HeadGeo.HO4ref) + RefV);
                }
                else if (B == Bref)
                {
                    RCs.AAngle = A;
                    RCs.BAngle = B;
                    RCs.Q = HeadMapCSList[i].Q * RefQ;
                    // On the B = Bref line the A rotation acts inside the B chain, after HO4ref is
                    // added, so only RefV is rotated and HO4ref is taken off unrotated; with the
                    // reference as the B entry, GetQTip again returns the fitted centre.
                    RCs.V = HeadMapCSList[i].V - HeadGeo.QCMMtoRH.RotateVector3D(HeadGeo.HO4ref) - RCs.Q.RotateVector3D(RefV);
                }

                HeadMap.Add(RCs);
                //Write map values in ini file
                Headfile.IniWriteValue("Head map", "Map position " + (i + 1).ToString(CultureFormat), RCs.BAngle.ToString(CultureFormat) + ";" + RCs.AAngle.ToString(CultureFormat) + ";" + RCs.V.X.ToString(CultureFormat) + ";" + RCs.V.Y.ToString(CultureFormat) + ";" + RCs.V.Z.ToString(CultureFormat) + ";" + RCs.Q.W.ToString(CultureFormat) + ";" + RCs.Q.U.X.ToString(CultureFormat) + ";" + RCs.Q.U.Y.ToString(CultureFormat) + ";" + RCs.Q.U.Z.ToString(CultureFormat));
            }
        }

        public void SaveMap()
        {
            //Write map values in ini file
            for (int i = 0; i < 62; i++)
            {
                // Writes the in-memory table back as all 62 keys, so HeadMap must hold at least 62
                // entries, as it does after LoadHeadMap.
                PH10IQ_HeadMapValue RCs = HeadMap[i];

                Headfile.IniWriteValue("Head map", "Map position " + (i + 1).ToString(CultureFormat), RCs.BAngle.ToString(CultureFormat) + ";" + RCs.AAngle.ToString(CultureFormat) + ";" + RCs.V.X.ToString(CultureFormat) + ";" + RCs.V.Y.ToString(CultureFormat) + ";" + RCs.V.Z.ToString(CultureFormat) + ";" + RCs.Q.W.ToString(CultureFormat) + ";" + RCs.Q.U.X.ToString(CultureFormat) + ";" + RCs.Q.U.Y.ToString(CultureFormat) + ";" + RCs.Q.U.Z.ToString(CultureFormat));
            }
        }

        //=========================================================================================
        //=========================================================================================
        //Check map
        //=========================================================================================
        //=========================================================================================
        public bool HeadOnBed //Boolean to know if the head is on the bed or not, used for Z height
        {
            // Read by ComputeLocalisation, ComputeMapValue, SetReferenceTip, ComputePrbMap,
            // GetQTip and GetBendingVector to choose the sign and offset convention; changing it
            // does not touch either file.
            get { return mHeadOnBed; }
            set { mHeadOnBed = value; }
        }

        public void SetMapCheckReferenceTip(double A, double B, double x, double y, double z)
        {
            // Sets O4Q0_Ref from a measured tip to check a head map. Unlike SetReferenceTip it
            // wraps but does not truncate, does not itself check the localisation count, always
            // uses the on-bed difference tip - H without SphereOffset, and neither stores
            // ReferenceTip nor writes the probe file. AddTipPosition at the end still needs a
            // localised head, after O4Q0_Ref has already been replaced.
            A -= (Math.Floor(A / 360)) * 360;
            if (A > 180)
                A -= 360;

            B -= (Math.Floor(B / 360)) * 360;
            if (B > 180)
                B -= 360;

            PH10IQTip Tip = new PH10IQTip(x, y, z, A, B);
            Tip.Tip = (HeadGeo.QCMMtoRH).RotateVector3D(Tip.Tip - HeadGeo.H);

            PH10IQ_HeadMapValue RCs_A = HeadMap.Find(e => e.AAngle == A);
            PH10IQ_HeadMapValue RCs_B = HeadMap.Find(e => e.BAngle == B);

            // Solves the GetQTip chain t = VB + QB(HO4ref + VA + QA·O) for O by undoing each step
            // in reverse order, the conjugates acting as the inverse rotations.
            O4Q0_Ref = RCs_A.Q.Conjugate().RotateVector3D(RCs_B.Q.Conjugate().RotateVector3D(Tip.Tip - RCs_B.V) - HeadGeo.QCMMtoRH.RotateVector3D(HeadGeo.HO4ref) - RCs_A.V);

            // Restarts the bending-tip list with this tip first, which ComputePrbMap stores as
            // zero bending.
            ResetTipPositions();
            AddTipPosition(A, B, x, y, z);
        }

        public Vector3D GetMapCheckTip(double A, double B, out double x, out double y, out double z)
        {
            // Same position chain and vertical bending as GetQTip, but with no truncation,
            // localisation check, horizontal branch or vQH, and always in the on-bed form H +
            // rotation. The bending correction is always applied, so Nmax and a probe map of at
            // least two entries must be set. The correction, in the head frame, is also returned.
            A -= (Math.Floor(A / 360)) * 360;
            if (A > 180)
                A -= 360;

            B -= (Math.Floor(B / 360)) * 360;
            if (B > 180)
                B -= 360;

            PH10IQ_HeadMapValue RCs_A = HeadMap.Find(e => e.AAngle == A);
            PH10IQ_HeadMapValue RCs_B = HeadMap.Find(e => e.BAngle == B);

            Vector3D vector = RCs_B.V + RCs_B.Q.RotateVector3D(HeadGeo.QCMMtoRH.RotateVector3D(HeadGeo.HO4ref) + RCs_A.V + RCs_A.Q.RotateVector3D(O4Q0_Ref));

            Vector3D O4vector = (RCs_B.Q * RCs_A.Q).RotateVector3D(O4Q0_Ref);
            double beta = Math.Acos((O4vector | HeadGeo.QCMMtoRH.RotateVector3D(GravityVector)) / O4vector.Magnitude());

            Vector3D O4horizontal = O4vector - (O4vector | HeadGeo.QCMMtoRH.RotateVector3D(GravityVector)) * HeadGeo.QCMMtoRH.RotateVector3D(GravityVector);
            O4horizontal.Normalize();

            Vector3D Nmax = HeadGeo.QCMMtoRH.RotateVector3D(ProbeGeo.Nmax);
            Nmax.Normalize();

            double cosphi = Math.Min(1d, (O4horizontal | Nmax));
            double sinphi = (O4horizontal ^ Nmax) | HeadGeo.QCMMtoRH.RotateVector3D(GravityVector);
            double phi = Math.Sign(sinphi) * Math.Acos(cosphi);

            Vector3D Bending = GetBendingVector(beta);
            Bending = (new Quaternion(-phi, HeadGeo.QCMMtoRH.RotateVector3D(GravityVector))).RotateVector3D(Bending);

            vector = HeadGeo.H + HeadGeo.QCMMtoRH.Conjugate().RotateVector3D(vector + Bending);
            x = vector.X;
            y = vector.Y;
            z = vector.Z;

            return Bending;
        }

        //=========================================================================================
        //=========================================================================================
        //Probing methods
        //=========================================================================================
        //=========================================================================================

        public void SetReferenceTip(double A, double B, double x, double y, double z)
        {
            // Records the measured reference tip, derives O4Q0_Ref from it and restarts the
            // bending-tip list with it. Requires a localised head and map entries for both angles.
            lock (locker)
            {
                try
                {
                    int Count;
                    getLocalisationCount(out Count);
                    if (Count < 1)
                        throw new Exception(Resource1.NoHeadLocalisation);

                    int A_int, B_int;
                    A_int = (int)(10 * A);
                    B_int = (int)(10 * B);
                    A = (double)A_int / 10;
                    B = (double)B_int / 10;

                    //Wrap angles to +/- 180
                    A -= (Math.Floor(A / 360)) * 360;
                    if (A > 180)
                        A -= 360;

                    //Wrap angles to +/- 180
                    B -= (Math.Floor(B / 360)) * 360;
                    if (B > 180)
                        B -= 360;

                    PH10IQTip Tip = new PH10IQTip(x, y, z, A, B);
                    // The measured tip is taken relative to the reference sphere position H +
                    // SphereOffset and rotated into the head frame, with the same off-bed/on-bed
                    // sign choice as ComputeMapValue.
                    if (!HeadOnBed)
                        Tip.Tip = (HeadGeo.QCMMtoRH).RotateVector3D(HeadGeo.H + SphereOffset - Tip.Tip);
                    else
                        Tip.Tip = (HeadGeo.QCMMtoRH).RotateVector3D(Tip.Tip - (HeadGeo.H + SphereOffset));

                    // Both map entries must exist for the truncated, wrapped angles.
                    PH10IQ_HeadMapValue RCs_A = HeadMap.Find(e => e.AAngle == A);
                    PH10IQ_HeadMapValue RCs_B = HeadMap.Find(e => e.BAngle == B);

                    // Same backward solve as SetMapCheckReferenceTip; evaluating the GetQTip chain
                    // at these angles then reproduces Tip.Tip in the head frame.
                    O4Q0_Ref = RCs_A.Q.Conjugate().RotateVector3D(RCs_B.Q.Conjugate().RotateVector3D(Tip.Tip - RCs_B.V) - HeadGeo.QCMMtoRH.RotateVector3D(HeadGeo.HO4ref) - RCs_A.V);

                    ResetTipPositions();
                    AddTipPosition(A, B, x, y, z);
                    // ReferenceTip keeps the raw machine coordinates with the truncated, wrapped
                    // angles; UpdateReferenceTip saves it, and ComputeProbeGeometry later passes
                    // it to the probe geometry.
                    ReferenceTip = new PH10IQTip(x, y, z, A, B);
                    UpdateReferenceTip();
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public void AddTipPosition(double A, double B, double x, double y, double z)
        {
            lock (locker)
            {
                try
                {
                    // Appends a bending tip in machine coordinates after the same localisation
                    // check, truncation and wrapping as SetReferenceTip; conversion to the head
                    // frame happens in ComputePrbMap or ComputeHorizProbeGeometry. Repeats are
                    // allowed; the horizontal path later averages repeats at the same B.
                    int Count;
                    getLocalisationCount(out Count);
                    if (Count < 1)
                        throw new Exception(Resource1.NoHeadLocalisation);

                    int A_int, B_int;
                    A_int = (int)(10 * A);
                    B_int = (int)(10 * B);
                    A = (double)A_int / 10;
                    B = (double)B_int / 10;

                    //Wrap angles to +/- 180
                    A -= (Math.Floor(A / 360)) * 360;
                    if (A > 180)
                        A -= 360;

                    B -= (Math.Floor(B / 360)) * 360;
                    if (B > 180)
                        B -= 360;

                    //Tip that will be taken into account for the probe geometry
                    PH10IQTip Tip = new PH10IQTip(x, y, z, A, B); //Put in R5
                    PrbBendingTips.Add(Tip);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public void ResetTipPositions()
        {
            lock (locker)
            {
                // Also run at the end of every successful ComputeProbeGeometry.
                PrbBendingTips.Clear();
            }
        }

        public void ComputeProbeGeometry()
        {
            lock (locker)
            {
                try
                {
                    // Needs a localised head and a probe file. Horizontal heads get the A/B
                    // layered maps; vertical heads need at least three tips, the first normally
                    // the reference from SetReferenceTip, and get the tilt-sorted map. The tips
                    // are cleared only on success, so after a failure they stay in PrbBendingTips.
                    int Count;
                    getLocalisationCount(out Count);
                    if (Count < 1)
                        throw new Exception(Resource1.NoHeadLocalisation);
                    if (ProbeFile == null)
                        throw new Exception(Resource1.NoProbeFile);

                    if (IsHorizontal)
                    {
                        ComputeHorizProbeGeometry();
                    }
                    else
                    {
                        if (PrbBendingTips.Count < 3)
                            throw new Exception(Resource1.NotEnoughBendingTips);

                        // The last tip collected sets the Nmax direction, using O4Q0_Ref from
                        // SetReferenceTip: its arm vector is taken back to machine axes and
                        // projected onto the plane perpendicular to gravity. With gravity (0, 0,
                        // -1) and arm (3, 4, -10), Nmax becomes (0.6, 0.8, 0).
                        PH10IQTip NmaxTip = PrbBendingTips[PrbBendingTips.Count - 1];
                        // RCs_B.Q * RCs_A.Q applies the A rotation first, the same order as GetQTip.
                        PH10IQ_HeadMapValue RCs_A = HeadMap.Find(e => e.AAngle == NmaxTip.AAngle);
                        PH10IQ_HeadMapValue RCs_B = HeadMap.Find(e => e.BAngle == NmaxTip.BAngle);

                        // Arm vector at the last tip's angles in the head frame; the conjugate
                        // below turns it back to machine axes, where GravityVector is expressed.
                        Vector3D O4vector = (RCs_B.Q * RCs_A.Q).RotateVector3D(O4Q0_Ref);
                        O4vector = HeadGeo.QCMMtoRH.Conjugate().RotateVector3D(O4vector);

                        Vector3D Nmax = O4vector - (O4vector | GravityVector) * GravityVector;
                        Nmax.Normalize();

                        // ProbeGeo is built before ComputePrbMap because the map needs the new
                        // Nmax.
                        ProbeGeo = new PH10IQProbeGeometry(GravityVector, Nmax, ReferenceTip);

                        // Saves Nmax and the reference tip to the probe file before the map is
                        // computed and saved.
                        UpdateProbeGeometry();
                        ComputePrbMap();

                    }
                    ResetTipPositions();
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// For each collected tip, compares the measured sphere position in the head frame with the
        /// unbent position from the map chain; the difference is rotated by +phi about gravity into
        /// the Nmax-aligned frame and stored against the tilt beta. The first tip, normally the
        /// reference, is stored as zero bending, then the list is sorted by beta and saved.
        /// </summary>
        private void ComputePrbMap()
        {
            ProbeMap.Clear();
            int i = 0;
            foreach (var Tip in PrbBendingTips)
            {
                PH10IQ_HeadMapValue RCs_A = HeadMap.Find(e => e.AAngle == Tip.AAngle);
                PH10IQ_HeadMapValue RCs_B = HeadMap.Find(e => e.BAngle == Tip.BAngle);

                //Compute rotation of O4 vector around gravity vector
                Vector3D O4vector = (RCs_B.Q * RCs_A.Q).RotateVector3D(O4Q0_Ref);

                // Unbent sphere position for this tip's angles, the same chain GetQTip uses.
                Vector3D SphereCentre = RCs_B.V + RCs_B.Q.RotateVector3D(HeadGeo.QCMMtoRH.RotateVector3D(HeadGeo.HO4ref) + RCs_A.V + RCs_A.Q.RotateVector3D(O4Q0_Ref));

                Vector3D TipVector;
                //Compute position of tip in R5 referential
                if (!mHeadOnBed)
                    TipVector = (HeadGeo.QCMMtoRH).RotateVector3D(HeadGeo.H + SphereOffset - Tip.Tip);
                else
                    TipVector = (HeadGeo.QCMMtoRH).RotateVector3D(Tip.Tip - (HeadGeo.H + SphereOffset));

                //Rotation angle of O4 vector around gravity vector
                double beta = Math.Acos((O4vector | HeadGeo.QCMMtoRH.RotateVector3D(GravityVector)) / O4vector.Magnitude());
                //Projection of O4 vector on horizontal plane
                Vector3D O4horizontal = O4vector - (O4vector | HeadGeo.QCMMtoRH.RotateVector3D(GravityVector)) * HeadGeo.QCMMtoRH.RotateVector3D(GravityVector);
                O4horizontal.Normalize();

                //Nmax vector
                Vector3D Nmax = HeadGeo.QCMMtoRH.RotateVector3D(ProbeGeo.Nmax);
                Nmax.Normalize();

                //Angle between O4 vector and Nmax
                double cosphi = Math.Min(1d, (O4horizontal | Nmax));
                double sinphi = (O4horizontal ^ Nmax) | HeadGeo.QCMMtoRH.RotateVector3D(GravityVector);
                double phi = Math.Sign(sinphi) * Math.Acos(cosphi);

                // Measured minus unbent gives the bending at this tip.
                Vector3D IdealTipVector = TipVector - SphereCentre;

                Vector3D BendingVector = (new Quaternion(phi, HeadGeo.QCMMtoRH.RotateVector3D(GravityVector))).RotateVector3D(IdealTipVector);
                if (i == 0)
                    BendingVector = new Vector3D();

                // Stored against beta, the arm's angle from gravity in radians, which
                // GetBendingVector later looks up.
                ProbeMap.Add(new PH10IQ_ProbeMapValue(beta, BendingVector));
                i++;
            }
            ReorderProbeMap();
            UpdateProbeMap();
        }

        /// <summary>
        /// Ascending alpha is the order GetBendingVector assumes for bracketing and extrapolation;
        /// List.Sort keeps no fixed order among equal alphas.
        /// </summary>
        private void ReorderProbeMap()
        {
            ProbeMap.Sort((p1, p2) => p1.alpha.CompareTo(p2.alpha));
        }

        /// <summary>
        /// Interpolates a bending vector for tilt alp in radians from ProbeMap. Each of two
        /// neighbouring entries is first turned about Zaxis by the difference between alp and its
        /// own angle, then the two are blended linearly. For entries at 1.0 and 1.2 with alp = 1.1,
        /// each is turned by ±0.1 and the weight is (1.1 - 1.0) / 0.2 = 0.5. At least two map
        /// entries are needed.
        /// </summary>
        private Vector3D GetBendingVector(double alp)
        {
            //Find the point the load is between
            List<double> alphalist = new List<double>();
            foreach (PH10IQ_ProbeMapValue item in ProbeMap)
            {
                alphalist.Add(item.alpha);
            }


            Vector3D vector_to_return = new Vector3D();

            if (HeadOnBed)
            {
                // The map is kept ascending, but on the bed it is walked from the largest angle
                // down, so both lists are read reversed here.
                List<PH10IQ_ProbeMapValue> BedMap = new List<PH10IQ_ProbeMapValue>(ProbeMap);
                BedMap.Reverse();
                // alphalist is reversed too, so the same index refers to the same entry in both
                // lists.
                alphalist.Reverse();
                // Zaxis is gravity crossed with Nmax in machine axes, turned into the head frame:
                // the axis perpendicular to both, about which the tilt changes.
                Vector3D Zaxis = HeadGeo.QCMMtoRH.RotateVector3D(GravityVector ^ ProbeGeo.Nmax);
                Zaxis.Normalize();
                // When alp is at or below pi/2 and not above the smallest map angle, it is mirrored
                // about pi/2. For example, 1.2 becomes about 1.94.
                if (alp <= System.Math.PI / 2 & alp <= alphalist[alphalist.Count - 1])
                    alp = System.Math.PI / 2 + (System.Math.PI / 2 - alp);

                // At or above the largest angle, the two largest entries are used to extrapolate.
                if (alp >= alphalist[0]) //If alp bigger than first point
                {
                    double First = alphalist[0];
                    double Second = alphalist[1];
                    Vector3D First_Vector = (new Quaternion(alp - First, Zaxis)).RotateVector3D(BedMap[0].BendingVector);
                    Vector3D Second_Vector = (new Quaternion(alp - Second, Zaxis)).RotateVector3D(BedMap[1].BendingVector);
                    // Equal angles would divide by zero, so the first entry is used on its own.
                    if (First == Second)
                        vector_to_return = First_Vector;
                    else
                        vector_to_return = First_Vector + (Second_Vector - First_Vector) * (alp - First) / (Second - First);
                }
                else //If alp smaller than first point
                {
                    // At or below the smallest angle, the smallest-angle entry is returned as
                    // stored, neither turned nor blended.
                    if (alp <= alphalist[alphalist.Count - 1]) //If alp smaller than last point - no need to extrapolate
                    {
                        vector_to_return = BedMap[alphalist.Count - 1].BendingVector;
                    }
                    else // Otherwise extrapolation	
                    {
                        // Otherwise the loop walks descending pairs until First > alp >= Second,
                        // then blends them as above.
                        double First = alphalist[0];
                        double Second = alphalist[1];
                        for (int i = 0; i < alphalist.Count - 1; i++)
                        {
                            if (alp < First & alp >= Second)
                            {
                                Vector3D First_Vector = (new Quaternion(alp - First, Zaxis)).RotateVector3D(BedMap[i].BendingVector);
                                Vector3D Second_Vector = (new Quaternion(alp - Second, Zaxis)).RotateVector3D(BedMap[i + 1].BendingVector);
                                if (First == Second)
                                {
                                    vector_to_return = First_Vector;
                                    break;
                                }
                                vector_to_return = First_Vector + (Second_Vector - First_Vector) * (alp - First) / (Second - First);
                                break;
                            }
                            First = alphalist[i + 1];
                            Second = alphalist[i + 2];
                        }
                    }
                }
            }
            else
            {
                Vector3D Zaxis = HeadGeo.QCMMtoRH.RotateVector3D(GravityVector ^ ProbeGeo.Nmax);
                Zaxis.Normalize();
                // Off the bed, when the map reaches no further than just past pi/2 (1.61), a tilt
                // beyond pi/2 is mirrored to pi - alp, so 2.0 becomes about 1.14 and falls inside
                // the measured range.
                if (alp > System.Math.PI / 2 & alphalist[alphalist.Count - 1] < 1.61)
                    alp = System.Math.PI / 2 + (System.Math.PI / 2 - alp);

                // Below the smallest angle, the two smallest entries are used to extrapolate.
                if (alp < alphalist[0]) //If alp smaller than first point
                {
                    double First = alphalist[0];
                    double Second = alphalist[1];
                    Vector3D First_Vector = (new Quaternion(alp - First, Zaxis)).RotateVector3D(ProbeMap[0].BendingVector);
                    Vector3D Second_Vector = (new Quaternion(alp - Second, Zaxis)).RotateVector3D(ProbeMap[1].BendingVector);
                    if (First == Second)
                        vector_to_return = First_Vector;
                    else
                        vector_to_return = First_Vector + (Second_Vector - First_Vector) * (alp - First) / (Second - First);
                }
                else //If alp bigger than first point
                {
                    if (alp <= alphalist[alphalist.Count - 1]) //If alp smaller than last point - no need to extrapolate
                    {
                        double First = alphalist[0];
                        double Second = alphalist[1];
                        // Within range, the loop walks ascending pairs until First <= alp <=
                        // Second.
                        for (int i = 0; i < alphalist.Count - 1; i++)
                        {
                            if (alp >= First & alp <= Second)
                            {
                                Vector3D First_Vector = (new Quaternion(alp - alphalist[i], Zaxis)).RotateVector3D(ProbeMap[i].BendingVector);
                                Vector3D Second_Vector = (new Quaternion(alp - alphalist[i + 1], Zaxis)).RotateVector3D(ProbeMap[i + 1].BendingVector);
                                if (First == Second)
                                {
                                    vector_to_return = First_Vector;
                                    break;
                                }
                                vector_to_return = First_Vector + (Second_Vector - First_Vector) * (alp - First) / (Second - First);
                                break;
                            }
                            First = alphalist[i + 1];
                            Second = alphalist[i + 2];
                        }
                    }
                    else // Otherwise extrapolation	
                    {

                        {
                            // Above the largest angle, the two largest entries are used to
                            // extrapolate.
                            double First = alphalist[alphalist.Count - 2];
                            double Second = alphalist[alphalist.Count - 1];
                            Vector3D First_Vector = (new Quaternion(alp - alphalist[alphalist.Count - 2], Zaxis)).RotateVector3D(ProbeMap[alphalist.Count - 2].BendingVector);
                            Vector3D Second_Vector = (new Quaternion(alp - alphalist[alphalist.Count - 1], Zaxis)).RotateVector3D(ProbeMap[alphalist.Count - 1].BendingVector);
                            vector_to_return = First_Vector + (Second_Vector - First_Vector) * (alp - First) / (Second - First);
                        }
                    }
                }
            }
            return vector_to_return;
        }

        /// <summary>
        /// Records where the reference sphere sits relative to the head centre: a sphere at (100,
        /// 50, 20) with H at (90, 50, 0) gives (10, 0, 20). Requires a localised head; the offset
        /// is held in memory only, and LoadHeadFile clears it.
        /// </summary>
        public void SetReferenceSphere(double x, double y, double z)
        {
            //get Nominal
            lock (locker)
            {
                int Count;
                try
                {
                    getLocalisationCount(out Count);
                    if (Count < 1)
                        throw new Exception(Resource1.NoHeadLocalisation);
                    SphereOffset = new Vector3D(x, y, z) - HeadGeo.H;
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        //=========================================================================================
        // Functions for Horiz
        //=========================================================================================
        private void SortMapPts()
        {
            // Groups the collected bending tips into layers by A on a 7.5° grid from 0 to 105
            // inclusive, keeping only non-empty layers in ascending A, and sorts each layer by B.
            // Matching is exact, so tips at other A values, such as 10 or -7.5, land in no layer
            // and are neither used nor recorded as discarded.
            List<List<PH10IQTip>> LayersUnsortedByB = new List<List<PH10IQTip>>();
            for (int i = 0; i < 15; i++)
            {
                List<PH10IQTip> TempTips = PrbBendingTips.FindAll(p => p.AAngle == i * 7.5);
                if (TempTips.Count > 0)
                    LayersUnsortedByB.Add(TempTips);
            }

            List<List<PH10IQTip>> LayersSortedByB = new List<List<PH10IQTip>>();
            foreach (List<PH10IQTip> lines in LayersUnsortedByB)
            {
                // Sorting in place puts repeated B values next to each other, which the merging in
                // ComputeHorizProbeGeometry depends on.
                lines.Sort((Tip1, Tip2) => Tip1.BAngle.CompareTo(Tip2.BAngle));
                LayersSortedByB.Add(lines);
            }
            AllPts = LayersSortedByB;
        }

        private void CheckPoints()
        {
            // Checks the layers against MinimumLayerPerMap and MinimumPointsPerLayer. If enough
            // layers are full enough, short layers are removed and their points recorded as
            // discarded; otherwise every point is discarded, saved to the probe file, and an
            // exception is thrown. Layers of 4, 3 and 1 points keep the first two and discard the
            // single point; layers of 4 and 2 points throw.
            DiscardedPoints = new List<PH10IQTip>();
            //First of all, check if number of layer is enough called NumA
            if (AllPts.Count >= MinimumLayerPerMap)
            {
                //Second, check number of points for each layer and count the number of layers with enough points
                //Then check if NumA is big enough
                double TotalLayerPts = 0;
                for (int i = 0; i < AllPts.Count; i++)
                {
                    // Counts layers with enough points; the counter is a double but only ever
                    // holds whole numbers.
                    if (AllPts[i].Count >= MinimumPointsPerLayer)
                        TotalLayerPts++;
                }
                if (TotalLayerPts >= MinimumLayerPerMap)
                {
                    //At this point, we are sure that we entered at least MinimumPointsPerLayer points per layer
                    //If the number of layer with sufficient pts is total, then ok
                    if (TotalLayerPts == AllPts.Count)
                    {
                        // Every layer is full enough, so nothing is discarded.
                        return;
                    }
                    //Otherwise, then it means that some ranges of points are not big enough
                    //Then we should recompute the layers with the points that were entered
                    else
                    {

                        for (int i = 0; i < AllPts.Count; i++)
                        {
                            if (AllPts[i].Count < MinimumPointsPerLayer)
                            {
                                DiscardedPoints.AddRange(AllPts[i]);
                                AllPts.RemoveAt(i);
                                // Step back after RemoveAt so the layer shifted into index i is
                                // not skipped.
                                i--;
                            }
                        }
                        return;
                    }
                }
                //Otherwise, clear all points and raise exception
                else
                {
                    DiscardAllPoints();
                    SaveDiscardedPoints();
                    throw new Exception(Resource1.NotEnoughHorizBendingTips);
                }
            }
            //Otherwise, clear all points and raise exception
            else
            {
                DiscardAllPoints();
                SaveDiscardedPoints();
                throw new Exception(Resource1.NotEnoughBendingMaps);
            }
        }


        /// <summary>
        /// Replaces the whole Discarded Points section with one-based B;A;x;y;z entries, so only
        /// the latest discards are kept; an empty list leaves the section removed.
        /// </summary>
        private void SaveDiscardedPoints()
        {
            if (ProbeFile != null)
            {
                ProbeFile.IniDeleteSection("Discarded Points");
                for (int j = 0; j < DiscardedPoints.Count; j++)
                {
                    PH10IQTip tip = DiscardedPoints[j];
                    ProbeFile.IniWriteValue("Discarded Points", "Point " + (j + 1).ToString(CultureFormat), tip.BAngle.ToString(CultureFormat) + ";" + tip.AAngle.ToString(CultureFormat) + ";" + tip.Tip.X.ToString(CultureFormat) + ";" + tip.Tip.Y.ToString(CultureFormat) + ";" + tip.Tip.Z.ToString(CultureFormat));
                }
            }
        }

        /// <summary>
        /// Empties AllPts after copying every layer's points into DiscardedPoints.
        /// </summary>
        private void DiscardAllPoints()
        {
            DiscardedPoints.Clear();
            foreach (List<PH10IQTip> ptslayer in AllPts)
            {
                DiscardedPoints.AddRange(ptslayer);
            }

            AllPts.Clear();
        }

        /// <summary>
        /// Builds one bending map per A layer. Within a layer, tips repeated at one B are averaged;
        /// then each tip's measured sphere position in the head frame is compared with the unbent
        /// chain position for its A and B. Maps are padded for wrap-around in B, stored in AllMaps
        /// in ascending A, and saved along with the discarded points.
        /// </summary>
        private void ComputeHorizProbeGeometry()
        {
            if (ProbeFile == null)
                throw new Exception(Resource1.NoProbeFile);

            AllMaps = new List<List<PH10IQ_HorizontalProbeMapValue>>();

            // SortMapPts must run before CheckPoints, which reads AllPts.
            SortMapPts();
            CheckPoints();

            List<List<PH10IQ_HorizontalProbeMapValue>> MapsBeforeFold = new List<List<PH10IQ_HorizontalProbeMapValue>>();
            //Compute bending vector for each tip
            foreach (List<PH10IQTip> LayerPts in AllPts) //go through each A position list
            {
                List<PH10IQ_HorizontalProbeMapValue> ProbeMap = new List<PH10IQ_HorizontalProbeMapValue>();

                for (int i = 0; i < LayerPts.Count; i++) //go through each point list index
                {
                    PH10IQTip Tip = LayerPts[i];
                    if (i < LayerPts.Count - 1)
                    {
                        // Repeats must lie within 0.5 of the layer's first tip at that B, in
                        // machine units: three tips at B = 30 with x = 10.0, 10.2 and 10.4 all
                        // pass and merge to x = 10.2. A repeat further away discards every point
                        // and throws.
                        bool found = true;
                        int ifound = 1;
                        {
                            Vector3D MeanTip = Tip.Tip;
                            while (found)
                            {
                                if (Tip.BAngle == LayerPts[i + ifound].BAngle)
                                {
                                    found = true;
                                    Vector3D differencevect = Tip.Tip - LayerPts[i + ifound].Tip;
                                    if (differencevect.Magnitude() < 0.5)
                                    {
                                        MeanTip = MeanTip + LayerPts[i + ifound].Tip;
                                        ifound++;

                                        if (i + ifound < LayerPts.Count)
                                            continue;
                                        else
                                            break;
                                    }
                                    else
                                    {
                                        DiscardAllPoints();
                                        SaveDiscardedPoints();
                                        throw new Exception(Resource1.WrongPositionsForHorizontalMap);
                                    }

                                }
                                else
                                {
                                    found = false;
                                }
                            }
                            // The mean replaces the first tip's coordinates and the merged repeats
                            // are removed, so the layer shrinks.
                            MeanTip = MeanTip / ifound;
                            Tip.Tip = MeanTip;

                            for (int j = 1; j < ifound; j++)
                            {
                                LayerPts.RemoveAt(i + 1);
                            }
                        }
                    }
                    // After merging, a layer may fall below the minimum; this check throws without
                    // discarding any points.
                    if (LayerPts.Count < this.MinimumPointsPerLayer)
                        throw new Exception(Resource1.NotEnoughHorizBendingTips);


                    // Lookups use the tip's stored angles, which AddTipPosition truncated and
                    // wrapped.
                    PH10IQ_HeadMapValue RCs_A = HeadMap.Find(e => e.AAngle == Tip.AAngle);
                    PH10IQ_HeadMapValue RCs_B = HeadMap.Find(e => e.BAngle == Tip.BAngle);

                    // Compute reference sphere position

                    Vector3D SphereCentre = RCs_B.V + RCs_B.Q.RotateVector3D(HeadGeometry.QCMMtoRH.RotateVector3D(HeadGeometry.HO4ref) + RCs_A.V + RCs_A.Q.RotateVector3D(O4Q0_Ref));
                    // This uses the form H + SphereOffset - tip whatever HeadOnBed says.
                    Vector3D SphereCentreInHeadRef = HeadGeometry.QCMMtoRH.RotateVector3D(HeadGeometry.H + this.SphereOffset - Tip.Tip);
                    // Bending is measured minus unbent, stored in the head frame without the
                    // heading rotation used for the vertical map.
                    Vector3D BendingVector = SphereCentreInHeadRef - SphereCentre;
                    ProbeMap.Add(new PH10IQ_HorizontalProbeMapValue(Tip.AAngle, Tip.BAngle, BendingVector));
                }
                MapsBeforeFold.Add(ProbeMap);
            }

            //Flip maps around A axis
            foreach (List<PH10IQ_HorizontalProbeMapValue> Map in MapsBeforeFold)
            {
                // Wrap-around padding: the entry taken from the end of the B-sorted map gets B -
                // 360 and goes first, the one from the start gets B + 360 and goes last, so a B
                // near either end still has neighbours on both sides. B values -150 … 180 gain
                // -180 in front and 210 at the end.
                PH10IQ_HorizontalProbeMapValue first = Map[Map.Count - 1];
                PH10IQ_HorizontalProbeMapValue last = Map[0];

                first.BAngle -= 360;
                last.BAngle += 360;

                Map.Add(last);
                Map.Insert(0, first);
                // AllMaps keeps the layer order from SortMapPts, ascending in A, which
                // GetHorizBendingVector relies on.
                this.AllMaps.Add(Map);
            }
            // Saved before the discarded points, so the probe file holds both the new maps and the
            // points left out of them.
            UpdateHorizontalProbeMap();
            SaveDiscardedPoints();
        }

        private void UpdateHorizontalProbeMap()
        {
            // Saves the reference tip, then each map j as section "Horizontal Probe Map j" with
            // one-based Map Value keys (B;A;x;y;z) and its count, the layout
            // LoadHorizontalProbeMap reads back. The padding entries are saved too, so loaded maps
            // are already padded.
            ProbeFile.IniWriteValue("Reference geometry", "Reference tip", ReferenceTip.BAngle.ToString(CultureFormat) + ";" + ReferenceTip.AAngle.ToString(CultureFormat) + ";" + ReferenceTip.Tip.X.ToString(CultureFormat) + ";" + ReferenceTip.Tip.Y.ToString(CultureFormat) + ";" + ReferenceTip.Tip.Z.ToString(CultureFormat));
            ProbeFile.IniWriteValue("Horizontal Probe Map", "Number of Maps", AllMaps.Count.ToString(CultureFormat));
            int j = 1;
            int i;
            foreach (List<PH10IQ_HorizontalProbeMapValue> Map in AllMaps)
            {
                i = 1;
                foreach (PH10IQ_HorizontalProbeMapValue Value in Map)
                {
                    ProbeFile.IniWriteValue("Horizontal Probe Map " + j.ToString(CultureFormat), "Map Value " + i.ToString(CultureFormat), Value.BAngle.ToString(CultureFormat) + ";" + Value.AAngle.ToString(CultureFormat) + ";" + Value.BendingVector.X.ToString(CultureFormat) + ";" + Value.BendingVector.Y.ToString(CultureFormat) + ";" + Value.BendingVector.Z.ToString(CultureFormat));
                    i++;
                }
                ProbeFile.IniWriteValue("Horizontal Probe Map " + j.ToString(CultureFormat), "Number of Map Values", Map.Count.ToString(CultureFormat));
                j++;
            }
        }

        private void LoadHorizontalProbeMap(string filepath)
        {
            // AllMaps is emptied first, so a probe file without the Number of Maps key leaves no
            // horizontal maps and GetQTip applies no horizontal bending. An unparsable map count
            // reads as 0, while inner counts and values use Parse and throw on bad text.
            AllMaps = new List<List<PH10IQ_HorizontalProbeMapValue>>();

            string number_of_maps = ProbeFile.IniReadValue("Horizontal Probe Map", "Number of Maps");
            if (number_of_maps != "")
            {
                string[] number_of_maps_extracted = number_of_maps.Split(new Char[] { ';' });

                int count = 0;
                int.TryParse(number_of_maps_extracted[0], NumberStyles.Any, CultureFormat, out count);
                for (int i = 0; i < count; i++)
                {
                    string stringwithnumber = ProbeFile.IniReadValue("Horizontal Probe Map " + (i + 1).ToString(CultureFormat), "Number of Map Values");
                    string[] number_of_values_extracted = stringwithnumber.Split(new Char[] { ';' });
                    int NumberOfMapValues = int.Parse(number_of_values_extracted[0], CultureFormat);
                    List<PH10IQ_HorizontalProbeMapValue> Map = new List<PH10IQ_HorizontalProbeMapValue>();
                    for (int j = 0; j < NumberOfMapValues; j++)
                    {
                        string MapStringValue = ProbeFile.IniReadValue("Horizontal Probe Map " + (i + 1).ToString(CultureFormat), "Map Value " + (j + 1).ToString(CultureFormat));
                        string[] MapValue = MapStringValue.Split(new Char[] { ';' });

                        //Read doubleValues
                        double A_angle = double.Parse(MapValue[1], CultureFormat);
                        double B_angle = double.Parse(MapValue[0], CultureFormat);
                        double firstvalue = double.Parse(MapValue[2], CultureFormat);
                        double secondvalue = double.Parse(MapValue[3], CultureFormat);
                        double thirdvalue = double.Parse(MapValue[4], CultureFormat);

                        PH10IQ_HorizontalProbeMapValue MapPoint = new PH10IQ_HorizontalProbeMapValue(A_angle, B_angle, new Vector3D(firstvalue, secondvalue, thirdvalue));
                        Map.Add(MapPoint);
                    }
                    AllMaps.Add(Map);
                }
            }
        }

        //Get the probe bending vector at the position given from the maps created
        private Vector3D GetHorizBendingVector(double A, double B)
        {
            // Interpolates in two steps: within each of two neighbouring A maps it interpolates
            // linearly in B between the bracketing entries, then blends the two results linearly
            // in A, extrapolating from the first or last two maps outside their range. Each map's
            // A comes from its first entry. Maps at A = 15 and 30 with A = 20 give weight (20 -
            // 15) / 15 = 1/3 on the second. At least two maps are needed.
            Vector3D BendingVector = new Vector3D();
            // Bounds come from the first entry of the first and last maps, relying on AllMaps
            // being in ascending A.
            double ALowerBound = AllMaps[0][0].AAngle;
            double AUpperBound = AllMaps[AllMaps.Count - 1][0].AAngle;
            //Here A lower bound must be used to be put in the right order so that the following if does not enter twice
            if (A <= ALowerBound) //A position is smaller than the first map
            {
                Vector3D vect1 = new Vector3D();
                Vector3D vect2 = new Vector3D();

                //Get the two maps used for extrapolation
                List<PH10IQ_HorizontalProbeMapValue> FirstMap = AllMaps[0];
                List<PH10IQ_HorizontalProbeMapValue> SecondMap = AllMaps[1];
                double A1 = FirstMap[0].AAngle;
                double A2 = SecondMap[0].AAngle;

                //Find B positions above and below in first map
                for (int i = 0; i < FirstMap.Count; i++)
                {
                    double B1 = FirstMap[i].BAngle;
                    double B2 = FirstMap[i + 1].BAngle;
                    // Linear in B: entries at B = 0 and 30 with B = 10 give V1 + (V2 - V1) / 3;
                    // equal neighbouring B values are averaged instead.
                    if (B1 <= B & B <= B2)
                    {
                        Vector3D V1 = FirstMap[i].BendingVector;
                        Vector3D V2 = FirstMap[i + 1].BendingVector;
                        if (B1 == B2)
                        {
                            vect1 = (V1 + V2) / 2;
                            break;
                        }
                        vect1 = V1 + (V2 - V1) * (B - B1) / (B2 - B1);
                        break;
                    }
                }
                //Find B positions above and below in second map
                for (int i = 0; i < SecondMap.Count; i++)
                {
                    double B1 = SecondMap[i].BAngle;
                    double B2 = SecondMap[i + 1].BAngle;
                    if (B1 <= B & B <= B2)
                    {
                        Vector3D V1 = SecondMap[i].BendingVector;
                        Vector3D V2 = SecondMap[i + 1].BendingVector;
                        if (B1 == B2)
                        {
                            vect2 = (V1 + V2) / 2;
                            break;
                        }
                        vect2 = V1 + (V2 - V1) * (B - B1) / (B2 - B1);
                        break;
                    }
                }
                //Extrapolate to get the right bending vector
                if (A1 == A2)
                {
                    BendingVector = (vect1 + vect2) / 2;
                }
                else
                    BendingVector = vect1 + (vect2 - vect1) * (A - A1) / (A2 - A1);
            }
            else if (AUpperBound <= A) //A position is bigger than the last map
            {
                Vector3D vect1 = new Vector3D();
                Vector3D vect2 = new Vector3D();

                //Get the two maps used for extrapolation
                List<PH10IQ_HorizontalProbeMapValue> FirstMap = AllMaps[AllMaps.Count - 2];
                List<PH10IQ_HorizontalProbeMapValue> SecondMap = AllMaps[AllMaps.Count - 1];
                double A1 = FirstMap[0].AAngle;
                double A2 = SecondMap[0].AAngle;

                //Find B positions above and below in first map
                for (int i = 0; i < FirstMap.Count; i++)
                {
                    double B1 = FirstMap[i].BAngle;
                    double B2 = FirstMap[i + 1].BAngle;
                    if (B1 <= B & B <= B2)
                    {
                        Vector3D V1 = FirstMap[i].BendingVector;
                        Vector3D V2 = FirstMap[i + 1].BendingVector;
                        if (B1 == B2)
                        {
                            vect1 = (V1 + V2) / 2;
                            break;
                        }
                        vect1 = V1 + (V2 - V1) * (B - B1) / (B2 - B1);
                        break;
                    }
                }
                //Find B positions above and below in second map
                for (int i = 0; i < SecondMap.Count; i++)
                {
                    double B1 = SecondMap[i].BAngle;
                    double B2 = SecondMap[i + 1].BAngle;
                    if (B1 <= B & B <= B2)
                    {
                        Vector3D V1 = SecondMap[i].BendingVector;
                        Vector3D V2 = SecondMap[i + 1].BendingVector;
                        if (B1 == B2)
                        {
                            vect2 = (V1 + V2) / 2;
                            break;
                        }
                        vect2 = V1 + (V2 - V1) * (B - B1) / (B2 - B1);
                        break;
                    }
                }
                //Extrapolate to get the right bending vector
                if (A1 == A2)
                {
                    BendingVector = (vect1 + vect2) / 2;
                }
                else
                    BendingVector = vect1 + (vect2 - vect1) * (A - A1) / (A2 - A1);
            }
            else //A position is in between two maps
            {
                for (int MapIndex = 0; MapIndex < AllMaps.Count; MapIndex++) //Iterate through all maps
                {
                    Vector3D vect1 = new Vector3D();
                    Vector3D vect2 = new Vector3D();

                    //Get the two maps used for extrapolation
                    List<PH10IQ_HorizontalProbeMapValue> FirstMap = AllMaps[MapIndex];
                    List<PH10IQ_HorizontalProbeMapValue> SecondMap = AllMaps[MapIndex + 1];
                    double A1 = FirstMap[0].AAngle;
                    double A2 = SecondMap[0].AAngle;

                    // The first pair of consecutive maps whose A range contains A is used.
                    if (A1 <= A & A <= A2) //If A angle is in between A1 and A2, then we found the two maps to perform interpolation
                    {
                        //Find B positions above and below in first map
                        for (int i = 0; i < FirstMap.Count; i++)
                        {
                            double B1 = FirstMap[i].BAngle;
                            double B2 = FirstMap[i + 1].BAngle;
                            if (B1 <= B & B <= B2)
                            {
                                Vector3D V1 = FirstMap[i].BendingVector;
                                Vector3D V2 = FirstMap[i + 1].BendingVector;
                                if (B1 == B2)
                                {
                                    vect1 = (V1 + V2) / 2;
                                    break;
                                }
                                vect1 = V1 + (V2 - V1) * (B - B1) / (B2 - B1);
                                break;
                            }
                        }
                        //Find B positions above and below in second map
                        for (int i = 0; i < SecondMap.Count; i++)
                        {
                            double B1 = SecondMap[i].BAngle;
                            double B2 = SecondMap[i + 1].BAngle;
                            if (B1 <= B & B <= B2)
                            {
                                Vector3D V1 = SecondMap[i].BendingVector;
                                Vector3D V2 = SecondMap[i + 1].BendingVector;
                                if (B1 == B2)
                                {
                                    vect2 = (V1 + V2) / 2;
                                    break;
                                }
                                vect2 = V1 + (V2 - V1) * (B - B1) / (B2 - B1);
                                break;
                            }
                        }
                        //Extrapolate to get the right bending vector
                        if (A1 == A2)
                        {
                            BendingVector = (vect1 + vect2) / 2;
                            break;
                        }
                        BendingVector = vect1 + (vect2 - vect1) * (A - A1) / (A2 - A1);
                        break;
                    }
                }
            }
            return BendingVector;
        }
        /// <summary>
        /// Checks if the head is oriented horizontally or vertically and sets IsHorizontal accordingly
        /// </summary>
        private void CheckOrientation()
        {
            // Classifies the head as horizontal when its B axis is closer to perpendicular than
            // parallel to gravity, that is when |g·b| < |g×b|, an angle between 45° and 135°. b =
            // (1, 0, 0) with g = (0, 0, -1) gives 0 < 1, horizontal; b = (0, 0, 1) gives 1 > 0,
            // vertical. Exactly 45° counts as vertical. A zero B axis is treated as an unreadable
            // head file.
            Vector3D vector1 = GravityVector;
            Vector3D vector2 = HeadGeometry.B;

            //first check if we have avalid file read, throw exception otherwise
            if (vector2.Equals(new Vector3D(0, 0, 0)))
                throw new Exception(Resource1.HeadGeo);

            double dot = vector1 | vector2;

            Vector3D cross = vector1 ^ vector2;

            if (Math.Abs(dot) < cross.Magnitude())
            {
                IsHorizontal = true;
            }
            else
            {
                IsHorizontal = false;
            }
        }

        public void ConfigureForHorizontalUse()
        {
            // Overrides the detected orientation until the next CheckOrientation, which runs in
            // LoadHeadFile, SetGravityVector and ComputeLocalisation.
            IsHorizontal = true;
        }

        public void ConfigureForVerticalUse()
        {
            // Same override, in the vertical direction, with the same lifetime.
            IsHorizontal = false;
        }

    }
}
