// Stand-in for the CAD host's API: one layer of a floor composition.
namespace Ck2dMgd
{
    public class ZenverixFloorLayer
    {
        public enum LayType
        {
            kSideTek
        }

        public string m_layName;
        public double m_layWidthM;
        public double m_layLambda;
        public LayType m_layType;
        public string m_layFiling;
        public int m_layColorRGB;
    }
}
