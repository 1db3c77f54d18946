using System.Collections.Generic;
using BraveNia;

namespace PH10IQ
{
    /// <summary>
    /// Frame carried by the ball centres of a star stylus at one head map position: the centre is
    /// their mean and the axes come from the first three.
    /// </summary>
    public class SphereLocalisation
    {
        private List<PH10IQTip> mTips;

        public Vector3D Centre { get; private set; }
        public Vector3D Xaxis { get; private set; }
        public Vector3D Yaxis { get; private set; }
        public Vector3D Zaxis { get; private set; }

        public SphereLocalisation(List<PH10IQTip> Tips)
        {
            mTips = Tips;
        }

        public void Compute()
        {
            Centre = new Vector3D();
            foreach (PH10IQTip tip in mTips)
                Centre = Centre + tip.Tip;
            Centre = Centre / mTips.Count;

            Xaxis = mTips[1].Tip - mTips[0].Tip;
            Xaxis.Normalize();
            Zaxis = Xaxis ^ (mTips[2].Tip - mTips[0].Tip);
            Zaxis.Normalize();
            Yaxis = Zaxis ^ Xaxis;
        }
    }
}
