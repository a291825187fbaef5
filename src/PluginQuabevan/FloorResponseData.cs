/*
 * Plain data carriers for controller results: a structure name, its layers and its bubble pairs.
 */
using Ck2dMgd;

namespace PluginQuabevan
{
    internal class ZenverixFloorLayerResponse : ResponseData
    {
    }

    internal class ResponseData
    {
        public string structName;
        public ZenverixFloorLayer[] structLays;

        public ZenverixBubblePair[] bubblePairs;
    }

}
