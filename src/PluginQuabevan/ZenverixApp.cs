/*
 * Answers the host's floor-structure and bubble queries. Each builds a fresh response object, runs
 * a Browser over it with Execute, then reads that response's fields into the out parameters.
 */
using Ck2dMgd;

namespace PluginQuabevan
{
    public class ZenverixApp : IZenverixApp
    {
        #region IZenverixApp 멤버

        public bool getFloorStruct(out string structName, out ZenverixFloorLayer[] structLays)
        {
            ResponseData data;
            Browser browser;

            data = new ZenverixFloorLayerResponse();
            browser = new Browser(data);
            browser.Execute();

            structName = data.structName; 
            structLays = data.structLays;

            // Returns true whatever Execute put into the response.
            return true;
        }

        public bool getBubble(out ZenverixBubblePair[] bubblePairs)
        {
            ResponseData data;
            Browser browser;

            data = new ZenverixBubblePairResponse();
            browser = new Browser(data);

            browser.Execute();

            bubblePairs = data.bubblePairs;

            return true;
            
        }
        #endregion
    }
}
