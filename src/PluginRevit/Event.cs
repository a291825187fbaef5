/*
 * Holds an event type string plus named values in a dictionary created on the first set; get
 * returns null until something has been set.
 */
using System.Collections.Generic;
using System.Dynamic;

namespace PluginRevit
{
    public class Event
    {
        private dynamic data;

        public virtual string type { get; set; }

        public Event(string type)
        {
            this.type = type;
        }

        public virtual dynamic get(string name)
        {
            if (this.data == null)
            {
                return null;
            }
            else
            {
                return this.data[name];
            }
        }

        public virtual void set<T>(string name, T value)
        {
            if (this.data == null)
            {
                // The dictionary's value type is fixed by the T of this first call.
                this.data = new Dictionary<string, T>();
            }

            this.data[name] = value;
        }
    }
}
