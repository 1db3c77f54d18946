/*
 * Declares the COM interface of the head calibration: head and probe files, localisation, head
 * map, probe geometry and tip queries. Program.cs calls them in this order: localisation tips,
 * then ComputeLocalisation. For each map position it calls ResetHeadMapTipList, four AddMapTip and
 * ComputeMapValue, then CreateMap and SaveMap once. Then come the probe file, the reference tip,
 * the tip positions and ComputeProbeGeometry, and last setQH and GetQTip.
 */
using System.Runtime.InteropServices;
using BraveNia;

namespace PH10IQ
{
    /// <summary>
    /// COM interface of PH10IQClass: COM clients reach the class only through it.
    /// </summary>
    [ComVisible(true)]
    [Guid("BCD595EA-C7B1-4ED6-8B65-3CE0B3BC118C")]
    public interface PH10IQ
    {
        double Aref { get; set; }
        double Bref { get; set; }
        bool HeadOnBed { get; set; }
        PH10IQHeadGeometry HeadGeometry { get; set; }
        PH10IQCS CurrentR5InRH { get; }

        void setQH(double x, double y, double z);
        void getQH(out double x, out double y, out double z);
        void GetQTip(double A, double B, out double x, out double y, out double z);
        /// <summary>
        /// The out values are the rotation matrix row by row, from x11 to x33.
        /// </summary>
        void GetRotationFromReferenceTip(double A, double B, out double x11, out double x12, out double x13,
            out double x21, out double x22, out double x23, out double x31, out double x32, out double x33);
        void SetGravityVector(double x, double y, double z);

        void LoadHeadFile(string filepath);
        void LoadPrbFile(string filepath);
        void CreatePrbFile(string filepath);
        void CreateHeadFile(string filepath);
        void getLocalisationHeadAngle(int index, out double A, out double B);
        void getLocalisationCount(out int Count);
        void getLocalisationDateTime(out string LocDateTime);
        void ResetLocalisationCount();
        void SetHeadSerialNumber(string SerialNumber);

        /// <summary>
        /// Takes x, y, z before A, B, unlike AddMapTip and the tip setters.
        /// </summary>
        void AddLocalisationTip(double x, double y, double z, double A, double B);
        void ResetLocalisationData();
        void ComputeLocalisation();
        void ComputeHeadCS();

        void AddMapTip(double A, double B, double x, double y, double z);
        void ResetHeadMapTipList();
        void ComputeMapValue();
        void CreateMap();
        void SaveMap();
        void SetMapCheckReferenceTip(double A, double B, double x, double y, double z);
        Vector3D GetMapCheckTip(double A, double B, out double x, out double y, out double z);

        void SetReferenceTip(double A, double B, double x, double y, double z);
        void AddTipPosition(double A, double B, double x, double y, double z);
        void ResetTipPositions();
        void ComputeProbeGeometry();
        void SetReferenceSphere(double x, double y, double z);
        void ConfigureForHorizontalUse();
        void ConfigureForVerticalUse();
    }
}
