/*
 * Keeps callbacks grouped by event type, each under an id from one counter shared across all
 * types. on stores a callback and returns its id, off removes it by type and id, and trigger runs
 * every callback of the event's type.
 */
using System;
using System.Collections.Generic;

namespace PluginQuabevan
{
    internal class EventHandler
    {
        Dictionary<string, Dictionary<int, EventCallBack>> _on = new Dictionary<string, Dictionary<int, EventCallBack>>();
        int id;

        public void doCallback(EventCallBack cb, Event ev)
        {
            cb(ev);
        }
        public int on(string type, EventCallBack cb)
        {
            id++;
            if (!_on.ContainsKey(type))
            {
                _on[type] = new Dictionary<int, EventCallBack>();
            }
            _on[type][id] = cb;

            return id;
        }
        public void off(string type, int id)
        {
            try
            {
                // An unknown type throws here and the catch ignores it.
                _on[type].Remove(id);
            }
            catch { }
        }
        public void trigger(Event ev)
        {
            // A type that never had an on call throws KeyNotFoundException here.
            foreach (var cb in _on[ev.type])
            {
                doCallback(cb.Value, ev);
            }
        }
    }
}
