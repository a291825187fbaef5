/*
 * Adds no members; its type alone lets Materials.Insert recognise bubble-pair responses.
 */
namespace PluginQuabevan
{
    internal class ZenverixBubblePairResponse : ResponseData
    {
        public ZenverixBubblePairResponse()
        {
        }
    }
}
