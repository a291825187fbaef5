// Stand-in for the CAD host's API: the load/unload hook a plug-in implements.
namespace Ck2dMgd
{
    public interface IExtApp
    {
        void Initialize();
        void Terminate();
    }
}
