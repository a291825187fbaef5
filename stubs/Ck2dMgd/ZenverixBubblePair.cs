// Stand-in for the CAD host's API: one label/value pair of a bubble (tag).
namespace Ck2dMgd
{
    public class ZenverixBubblePair
    {
        public string m_name;
        public string m_value;
    }
}
