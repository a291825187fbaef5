using System.Windows.Forms;

using Ck2dMgd;

namespace PluginQuabevan
{
    /// <summary>
    /// Load and unload hooks called by the CAD host; neither does any work.
    /// </summary>
    public class ClientApp :IExtApp
    {

        #region IClientApp 멤버

        public void Initialize()
        {
            //CAD 실행시 플러그인 dll이 Load되며 호출되는 메서드
        }

        public void Terminate()
        {
            //CAD 종료시 플러그인 dll이 Unload되며 호출되는 메서드
        }
        #endregion
    }
}
