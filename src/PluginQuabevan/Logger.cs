/*
 * Sends debug lines to a separate console program through a named pipe, but only while DEBUG_MODE
 * is true; otherwise each call returns at once. Info, Error and Warning prefix the text with I, E
 * or W and reach the pipe through Instance. On first use, Instance builds the single Logger under
 * a lock; on later uses it calls start, which relaunches the console process if it has exited.
 */
using System;

namespace PluginQuabevan
{
    class Logger
    {
        public static bool DEBUG_MODE = false; //false시 로그 미출력
        private static volatile Logger instance = null;
        private ProcessHost process;
        private static object syncThread = new object();
        private Logger()
        {
            start();
        }
        private void start()
        {
            // A new host is started only when none exists or the previous child process has
            // exited; the old host's pipe is destroyed before it is replaced.
            if (process == null || process.childProcess.HasExited) //프로세스가 실행되고있는지 확인
            {
                if (process != null)
                {
                    process.DestroyPipe();
                }
                string basepath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                // Cuts the assembly path at its last backslash, e.g. C:\x\PluginQuabevan.dll
                // becomes C:\x, so ConsoleDebugger is looked for beside the plugin dll.
                string quabevan_path = basepath.Substring(0, basepath.LastIndexOf(@"\"));
                process = new ProcessHost();
                process.Start("DebugLogger.pipe", quabevan_path + @"\ConsoleDebugger", ""); //프로세스 실행

            }
        }
        public static void Info(String message)
        {
            if (DEBUG_MODE == false)
            {
                return;
            }
            String s = "I " + message;
            Logger.Instance.process.SendMessageToPipe(s);  //파이프로 메세지 전달
        }
        public static void Error(String message)
        {
            if (DEBUG_MODE == false)
            {
                return;
            }
            String s = "E " + message;
            Logger.Instance.process.SendMessageToPipe(s);
        }
        public static void Warning(String message)
        {
            if (DEBUG_MODE == false)
            {
                return;
            }
            String s = "W " + message;
            Logger.Instance.process.SendMessageToPipe(s);
        }
        private static Logger Instance //DEBUG_MODE가 활성화 되어있으면 Logger 객체를 생성하거나 재시작
        {
            get
            {
                // Double-checked locking: the null test is repeated inside the lock so two racing
                // threads build only one Logger, and volatile on instance makes that write visible
                // to other threads.
                if (instance == null && DEBUG_MODE == true)
                {
                    lock (syncThread)
                    {
                        // instance가 null일 경우 새로 생성
                        if (instance == null)
                        {
                            instance = new Logger();
                        }
                    }
                }
                else if (DEBUG_MODE == true)
                {
                    // Each later access re-checks the process, so a closed console is relaunched
                    // on the next message, by one thread at a time.
                    lock (syncThread)
                    {
                        instance.start();
                    }
                }
                return instance;
            }
        }
    }
}
