/*
 * Inserts data only for a bubble-pair response whose data carries non-null __params, handing those
 * to fillBubblePairs and returning its result; any other response, or null __params, returns 0.
 */
using System;
using System.Collections;

namespace PluginQuabevan
{
    class Materials : Controller, IController
    {
        public Hashtable allList = new Hashtable();

        bool allLoaded = false;

        public Materials(Browser browser, EventHandler evHandler):base(browser, evHandler)
        {
        }
        public override int Insert(dynamic data, ResponseData response = null, Object options = null)
        {
            if (response is ZenverixBubblePairResponse)
            {
                if (data.__params != null)
                {
                   return fillBubblePairs(response, data.__params);
                }
            }
            return 0;

        }
    }
}
