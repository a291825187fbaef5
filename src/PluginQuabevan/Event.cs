/*
 * Carries an event type string and a name-to-value bag created on the first set, so get returns
 * null until something is stored.
 */
using System;
using System.Collections.Generic;

namespace PluginQuabevan
{
    public class Event
    {
        private dynamic data;

        public virtual String type { get; set; }

        public Event(String type)
        {
            this.type = type;
        }
        public virtual dynamic get(String name)
        {
            if (data == null)
            {
                return null;
            }
            return data[name];
        }
        public virtual void set<T>(String name, T value)
        {
            if (data == null)
            {
                // The dictionary's value type is fixed by the T of the first set call.
                data = new Dictionary<String, T>();
            }
            data[name] = value;
        }


    }
}
