// Stand-in for the CAD host's API: what the host asks the catalogue plug-in for.
namespace Ck2dMgd
{
    public interface IZenverixApp
    {
        bool getFloorStruct(out string structName, out ZenverixFloorLayer[] structLays);
        bool getBubble(out ZenverixBubblePair[] bubblePairs);
    }
}
