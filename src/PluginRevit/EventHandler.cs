/*
 * Keeps callbacks for each event type under integer ids. on registers a callback and returns its
 * id, off removes it by type and id, and trigger calls each callback registered for the event's
 * type in turn.
 */
using System.Collections.Generic;
using System.Dynamic;

namespace PluginRevit
{
    class EventHandler
    {
        int id = 0;

        public void doCallback(EventCallBack cb, Event ev)
        {
            cb(ev);
        }

        public int on(string type, EventCallBack cb)
        {
            // Ids are counted across all types, so the first is 1 and none repeats.
            this.id += 1;

            if (!this._on.ContainsKey(type))
            {
                this._on[type] = new Dictionary<int, EventCallBack>();
            }

            this._on[type][this.id] = cb;
            return this.id;
        }

        public void off(string type, int id)
        {
            try
            {
                this._on[type].Remove(id);
            }
            catch { }
        }

        public void trigger(Event ev)
        {
            // A type that never had a callback registered throws KeyNotFoundException here.
            foreach (KeyValuePair<int, EventCallBack> cb in this._on[ev.type])
            {
                this.doCallback(cb.Value, ev);
            }
        }

        private Dictionary<string, Dictionary<int, EventCallBack>> _on = new Dictionary<string, Dictionary<int, EventCallBack>>();
    }
}
