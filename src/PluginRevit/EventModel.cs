/*
 * Callback type taking one Event, matching the handlers passed to EventHandler.on.
 */
namespace PluginRevit { 
    public delegate void EventCallBack(Event ev);
}
