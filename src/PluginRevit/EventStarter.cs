/*
 * Runs one message from the browser through a CommunicationAutomaton when Revit raises the
 * external event, and keeps the reply in response. The caller must call setCommandData and
 * setBrowserReference before raising the event. The shared semaphore is released once per Execute,
 * even if processing throws.
 */
using System.Threading;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;

namespace PluginRevit
{
  [Transaction(TransactionMode.Manual)]
  class EventStarter : IExternalEventHandler
  {
    private Browser browserReference;
    private ExternalCommandData commandData;
    private Semaphore semaphore;

    /// <summary>
    /// Holds the last successful reply. A run that throws leaves the previous value in place.
    /// </summary>
    public string response { get; private set; }

    public EventStarter(Semaphore semaphore)
    {
      this.semaphore = semaphore;
    }

    public void Execute(UIApplication app)
    {
      try
      {
        // Each run builds and prepares a new runner and automaton, so no command state carries
        // over between events.
        var commandRunner = new UserCommandRunner(commandData.Application);
        commandRunner.PrepareRunner();

        CommunicationAutomaton automaton = new CommunicationAutomaton();
        automaton.SetCommandRunner(commandRunner);
        string response;
        automaton.ProcessMessage(browserReference.lastPipeMessage, out response);
        this.response = response;
      }
      finally
      {
        // Released in finally so that a thread waiting on the semaphore is not left blocked when
        // processing fails.
        this.semaphore.Release();
      }
    }

    internal void setCommandData(ExternalCommandData commandData)
    {
      this.commandData = commandData;
    }

    internal void setBrowserReference(Browser browser)
    {
      browserReference = browser;
    }

    public string GetName()
    {
      return "Valritra plugin action";
    }
  }
}
