/*
 * Static logging that prefixes each message with I, E or W. When DEBUG_MODE is true, messages go
 * through a pipe to a separate debug console process. Otherwise they are appended to the plugin
 * log file. The single instance that owns the console process is created lazily with
 * double-checked locking. In debug mode, each later access relaunches the console if it has
 * exited.
 */
using System;
using System.IO;
using System.Reflection;

namespace PluginRevit
{
  internal class Logger
  {
    public static bool DEBUG_MODE = false;
    private volatile static Logger instance = null;
    private static object syncThread = new object();
    private ProcessHost process;

    private Logger()
    {
      if (DEBUG_MODE)
      {
        start();
      }
    }

    private void start()
    {
      // The console is relaunched when there is no process or when the child process has exited.
      // Any old pipe is destroyed first.
      if (process == null || process.childProcess == null || process.childProcess.HasExited)
      {
        if(!(process == null)) process.DestroyPipe();

        // Start debug console
        var libLocation = System.Reflection.Assembly.GetExecutingAssembly().Location;
        // Cuts the path at its last backslash to get the folder that holds the plugin assembly.
        libLocation = libLocation.Substring(0, libLocation.LastIndexOf("\\"));

        process = new ProcessHost();
        process.Start("DebugLogger.pipe", libLocation + "\\ConsoleDebugger", "");
      }
    }
    private static void LogRawMessage(string message)
    {
      if (DEBUG_MODE) {
        Instance.process.SendMessageToPipe(message);
      } else
      {
        // The log file is opened and closed for every message.
        using (StreamWriter sw = File.AppendText(PluginAppData.GetLogPath()))
        {
          sw.WriteLine(message);
        }
      }
    }

    public static void Info(string message)
    {
      LogRawMessage("I " + message);
    }

    public static void Error(string message) {
      LogRawMessage("E " + message);
    }

    public static void Warning(string message)
    {
      LogRawMessage("W " + message);
    }

    private static Logger Instance
    {
      get
      {
        if (instance == null)
        {
          lock (syncThread)
          {
            if (instance == null)
            {
              instance = new Logger();
            }
          }
        } else
        {
          // This also starts the console when DEBUG_MODE is turned on after the instance was
          // created with it off.
          if (DEBUG_MODE) 
            instance.start();
        }
        return instance;
      }
    }

  }
}
