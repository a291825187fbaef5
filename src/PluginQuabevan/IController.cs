/*
 * Declares an event callback delegate and the Insert, Apply and Replace operations, each returning
 * an int status.
 */
using System.Windows.Forms;
using Ck2dMgd;

namespace PluginQuabevan
{
    public delegate void EventCallBack(Event ev);

    internal interface IController
    {
        int Insert(dynamic data, ResponseData response, dynamic options = null);
        int Apply(dynamic data, ResponseData response, dynamic options = null);
        int Replace(dynamic data, ResponseData response, dynamic options = null);
    }
}
