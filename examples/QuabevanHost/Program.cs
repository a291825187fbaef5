using System;
using Ck2dMgd;
using PluginQuabevan;

// Plays the CAD host: Initialize, getFloorStruct, getBubble, Terminate.
// Each call opens the catalogue browser on a Windows named pipe in message mode; Mono on Linux
// cannot create such a pipe (PlatformNotSupportedException at CreatePipe), so there the two calls
// fail and the failure is printed.
class Program
{
    static int Main()
    {
        IExtApp app = new ClientApp();
        app.Initialize();
        Console.WriteLine("Initialize: done");

        IZenverixApp zenverix = new ZenverixApp();
        try
        {
            bool ok = zenverix.getFloorStruct(out string name, out ZenverixFloorLayer[] lays);
            Console.WriteLine($"getFloorStruct: {ok}, \"{name}\", {lays?.Length ?? 0} layer(s)");
            foreach (var l in lays ?? new ZenverixFloorLayer[0])
                Console.WriteLine($"  {l?.m_layName} {l?.m_layWidthM} m, lambda {l?.m_layLambda}, {l?.m_layFiling}, colour {l?.m_layColorRGB:X}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"getFloorStruct failed: {ex.GetType().FullName}: {ex.Message}");
        }
        try
        {
            bool ok = zenverix.getBubble(out ZenverixBubblePair[] pairs);
            Console.WriteLine($"getBubble: {ok}, {pairs?.Length ?? 0} pair(s)");
            foreach (var p in pairs ?? new ZenverixBubblePair[0])
                Console.WriteLine($"  {p?.m_name}: {p?.m_value}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"getBubble failed: {ex.GetType().FullName}: {ex.Message}");
        }
        if (Environment.OSVersion.Platform == PlatformID.Unix)
            Console.WriteLine("(On Linux the browser's message-mode named pipe cannot be created; the catalogue runs on Windows only.)");

        app.Terminate();
        Console.WriteLine("Terminate: done");
        return 0;
    }
}
