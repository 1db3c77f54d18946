using System.Collections.Generic;
using BraveNia;

namespace PH10IQ
{
    /// <summary>
    /// Circle through the first three tips: the tips turn about one head axis, so the circle's
    /// centre lies on that axis and its normal is the axis direction.
    /// </summary>
    public class CircleLocalisation
    {
        private List<PH10IQTip> mTips;

        public Vector3D Centre { get; private set; }
        public Vector3D Normal { get; private set; }

        public CircleLocalisation(List<PH10IQTip> Tips)
        {
            mTips = Tips;
        }

        public void Compute()
        {
            Vector3D P0 = mTips[0].Tip, P1 = mTips[1].Tip, P2 = mTips[2].Tip;

            Normal = (P1 - P0) ^ (P2 - P0);
            Normal.Normalize();

            // Circumcentre of the triangle, from the edges that meet at P2.
            Vector3D a = P0 - P2;
            Vector3D b = P1 - P2;
            Vector3D aXb = a ^ b;
            Centre = P2 + (((a | a) * b - (b | b) * a) ^ aXb) / (2.0 * (aXb | aXb));
        }
    }
}
