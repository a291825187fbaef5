/*
 * Runs a Revit external command that sets up and runs an in-application test suite for the
 * plugin's material and composition commands. Execute extracts a version-specific test project
 * from embedded resources and registers the test lambdas with a TestRunner. It attaches reporting
 * clients and runs the suite, then saves the active document under a name that records the
 * outcome. Every test method builds its own UserCommandRunner from the shared uiApplication field,
 * so the tests work only after Execute has assigned that field. Tests either call the runner's
 * transactions directly or pass raw message text through a CommunicationAutomaton and check the
 * parsed reply.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using PluginRevit.test.utils;
using TestRunnerState.shared;

namespace PluginRevit.test
{
    /// <summary>
    /// Manual mode means Revit opens no transaction around Execute, so any model change, including
    /// those made by the tested commands, must run inside transactions opened by the code it calls.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    class Tester : IExternalCommand
    {
        /// <summary>
        /// Set at the start of Execute and read by every test method, which all run inside the same
        /// command call.
        /// </summary>
        UIApplication uiApplication;
        TestRunner testRunner;

        /// <summary>
        /// Returns Cancelled if preparation fails, and otherwise Failed or Succeeded depending on
        /// the overall test result.
        /// </summary>
        Result IExternalCommand.Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            uiApplication = commandData.Application;

            // The Revit version picks which embedded test project is used; for example, version
            // "2020" gives "TestDocument-Revit2020.rvt".
            var version = uiApplication.Application.VersionNumber;
            var filename = "TestDocument-Revit" + version + ".rvt";

            var path = System.IO.Path.Combine(PluginAppData.GetDataPath(), filename);

            // Writes the embedded resource named by filename to the data folder; no check here
            // covers a Revit version that has no matching resource.
            EmbeddedResourceLoader.ExtractFile(filename, path);

            testRunner = new TestRunner(uiApplication);
            // Some pairs of tests call the same insert method and differ only in the expected
            // status: the "exists" variant counts EXISTS as success, so it assumes the item from
            // the preceding test is already in the document, which depends on the runner running
            // tests in registration order on one document.
            testRunner
                .setDocumentPath(path)
                .registerTest("insert material command test", () => CommandRunner_InsertMaterial_Test() == UserCommandResult.ECommandResult.SUCCESS ? ETestStatus.SUCCESS : ETestStatus.FAIL)
                .registerTest("insert material command test (material exists)", () => CommandRunner_InsertMaterial_Test() == UserCommandResult.ECommandResult.EXISTS ? ETestStatus.SUCCESS : ETestStatus.FAIL)
                .registerTest("insert material command test (material unique name)", () => CommandRunner_InsertMaterialRename_Test() == UserCommandResult.ECommandResult.SUCCESS ? ETestStatus.SUCCESS : ETestStatus.FAIL)
                .registerTest("insert material command test (overwrite existing)", () => CommandRunner_InsertMaterialOverwrite_Test() == UserCommandResult.ECommandResult.SUCCESS ? ETestStatus.SUCCESS : ETestStatus.FAIL)
                .registerTest("insert roof command test", () => CommandRunner_InsertRoof_Test() == UserCommandResult.ECommandResult.SUCCESS ? ETestStatus.SUCCESS : ETestStatus.FAIL)
                .registerTest("insert roof command test (roof exists)", () => CommandRunner_InsertRoof_Test() == UserCommandResult.ECommandResult.EXISTS ? ETestStatus.SUCCESS : ETestStatus.FAIL)
                .registerTest("insert roof command test (make unique name)", () => CommandRunner_InsertRoofRename_Test() == UserCommandResult.ECommandResult.SUCCESS ? ETestStatus.SUCCESS : ETestStatus.FAIL)
                .registerTest("insert roof command test (overwrite existing)", () => CommandRunner_InsertRoofOverwrite_Test() == UserCommandResult.ECommandResult.SUCCESS ? ETestStatus.SUCCESS : ETestStatus.FAIL)
                .registerTest("apply wall command test", () => CommandRunner_ApplyWall_Test() == UserCommandResult.ECommandResult.SUCCESS ? ETestStatus.SUCCESS : ETestStatus.FAIL)
                .registerTest("insert floor command test", () => CommandRunner_InsertFloor_Test() == UserCommandResult.ECommandResult.SUCCESS ? ETestStatus.SUCCESS : ETestStatus.FAIL)

                .registerTest("system-test insert floor command test (overwrite)", () => SystemComplex_InsertFloorOverwrite_Test() ? ETestStatus.SUCCESS : ETestStatus.FAIL)
                .registerTest("system-test apply floor command test (overwrite)", () => SystemComplex_ApplyFloorOverwrite_Test() ? ETestStatus.SUCCESS : ETestStatus.FAIL)
                .registerTest("system-test apply ceiling test (normal)", () => SystemComplex_ApplyCeilingNormal_Test() ? ETestStatus.SUCCESS : ETestStatus.FAIL)
                .registerTest("system-test apply roof test (overwrite)", () => SystemComplex_ApplyRoofOverwrite_Test() ? ETestStatus.SUCCESS : ETestStatus.FAIL)
                ;

            // The remote window client is attached only when RemoteTesterExists reports one; the
            // JSON logger below is attached in every run.
            if (RemoteWindowTesterClient.RemoteTesterExists())
            {
                testRunner.addTesterClient(new RemoteWindowTesterClient());
            }
            testRunner.addTesterClient(new JSONLoggerTesterClient("test-log.json"));

            // A failed prepare stops here before any test runs, and no result file is saved.
            if (!testRunner.prepare())
            {
                TaskDialog.Show("Test runner", "Prepare failed");
                return Result.Cancelled;
            }

            bool overallSuccess = testRunner.run();


            // ChangeExtension swaps ".rvt" for the status suffix, so
            // "C:\t\TestDocument-Revit2020.rvt" becomes "C:\t\TestDocument-Revit2020.passed.rvt"
            // or "...failed.rvt".
            var dstPath = System.IO.Path.ChangeExtension(uiApplication.ActiveUIDocument.Document.PathName, overallSuccess ? "passed.rvt" : "failed.rvt");

            // save revit file
            if (System.IO.File.Exists(dstPath))
            {
                // A file left by an earlier run is removed first, because SaveAs called with only
                // a path does not replace an existing file.
                System.IO.File.Delete(dstPath);
            }
            // After SaveAs the active document points to the new path, so the extracted source
            // file keeps its pre-test state.
            uiApplication.ActiveUIDocument.Document.SaveAs(dstPath);

            if (!overallSuccess)
            {
                return Result.Failed;
            }
            else
            {
                return Result.Succeeded;
            }
        }

        /// <summary>
        /// Inserts the material from material-heluz-m5.json with empty options and returns the
        /// runner's status; a fresh runner is built and prepared on every call.
        /// </summary>
        public UserCommandResult.ECommandResult CommandRunner_InsertMaterial_Test()
        {
            var runner = new UserCommandRunner(uiApplication);
            runner.PrepareRunner();

            var data = EmbeddedResourceLoader.LoadJSON("material-heluz-m5.json");
            var options = EmbeddedResourceLoader.LoadJSON("options-empty.json");

            return runner.runMaterialInsertTransaction(data, options).status;
        }

        /// <summary>
        /// Same material insert, but with the rename options, which the registered test expects to
        /// give SUCCESS even when the material already exists.
        /// </summary>
        public UserCommandResult.ECommandResult CommandRunner_InsertMaterialRename_Test()
        {
            var runner = new UserCommandRunner(uiApplication);
            runner.PrepareRunner();

            var data = EmbeddedResourceLoader.LoadJSON("material-heluz-m5.json");
            var options = EmbeddedResourceLoader.LoadJSON("options-rename.json");

            return runner.runMaterialInsertTransaction(data, options).status;
        }

        /// <summary>
        /// Same material insert with the overwrite options; the registered test expects SUCCESS
        /// over the existing material.
        /// </summary>
        public UserCommandResult.ECommandResult CommandRunner_InsertMaterialOverwrite_Test()
        {
            var runner = new UserCommandRunner(uiApplication);
            runner.PrepareRunner();

            var data = EmbeddedResourceLoader.LoadJSON("material-heluz-m5.json");
            var options = EmbeddedResourceLoader.LoadJSON("options-overwrite.json");

            return runner.runMaterialInsertTransaction(data, options).status;
        }

        /// <summary>
        /// Inserts the composition described by roof-data-1.json through the composition insert
        /// transaction with empty options.
        /// </summary>
        public UserCommandResult.ECommandResult CommandRunner_InsertRoof_Test()
        {
            var runner = new UserCommandRunner(uiApplication);
            runner.PrepareRunner();

            var data = EmbeddedResourceLoader.LoadJSON("roof-data-1.json");
            var options = EmbeddedResourceLoader.LoadJSON("options-empty.json");

            return runner.runCompositionInsertTransaction(data, options).status;
        }

        /// <summary>
        /// Repeats the roof insert with the rename options.
        /// </summary>
        public UserCommandResult.ECommandResult CommandRunner_InsertRoofRename_Test()
        {
            var runner = new UserCommandRunner(uiApplication);
            runner.PrepareRunner();

            var data = EmbeddedResourceLoader.LoadJSON("roof-data-1.json");
            var options = EmbeddedResourceLoader.LoadJSON("options-rename.json");

            return runner.runCompositionInsertTransaction(data, options).status;
        }

        /// <summary>
        /// Repeats the roof insert with the overwrite options.
        /// </summary>
        public UserCommandResult.ECommandResult CommandRunner_InsertRoofOverwrite_Test()
        {
            var runner = new UserCommandRunner(uiApplication);
            runner.PrepareRunner();

            var data = EmbeddedResourceLoader.LoadJSON("roof-data-1.json");
            var options = EmbeddedResourceLoader.LoadJSON("options-overwrite.json");

            return runner.runCompositionInsertTransaction(data, options).status;
        }

        /// <summary>
        /// Unlike the insert tests, both data and options come from one PipeMessage parsed from a
        /// text resource.
        /// </summary>
        public UserCommandResult.ECommandResult CommandRunner_ApplyWall_Test()
        {
            var runner = new UserCommandRunner(uiApplication);
            runner.PrepareRunner();

            // Walls are selected first so the apply transaction has elements to work on.
            FakeUserActions.SelectAllOfType<Wall>(uiApplication.ActiveUIDocument, true);

            PipeMessage message = new PipeMessage(EmbeddedResourceLoader.LoadFile("wall-apply-1.txt"));

            var data = message.data;
            var options = message.options;

            return runner.runCompositionApplyTransaction(data, options).status;
        }

        /// <summary>
        /// Sends the raw message through the automaton and returns its reply text; the reply is
        /// also shown in a dialog, which blocks until dismissed.
        /// </summary>
        public string CommunicationAutomaton_ApplyWall_Test()
        {
            var runner = new UserCommandRunner(uiApplication);
            runner.PrepareRunner();

            FakeUserActions.SelectAllOfType<Wall>(uiApplication.ActiveUIDocument, true);

            CommunicationAutomaton automaton = new CommunicationAutomaton();
            automaton.SetCommandRunner(runner);

            var message = EmbeddedResourceLoader.LoadFile("wall-apply-1.txt");
            string response = "";

            automaton.ProcessMessage(message, out response);

            TaskDialog.Show("response", response);

            return response;
        }

        /// <summary>
        /// Takes only the data part of the floor message; the options parsed from that message are
        /// replaced by the empty options resource.
        /// </summary>
        public UserCommandResult.ECommandResult CommandRunner_InsertFloor_Test()
        {
            var runner = new UserCommandRunner(uiApplication);
            runner.PrepareRunner();

            PipeMessage message = new PipeMessage(EmbeddedResourceLoader.LoadFile("floor-inset-overwrite.txt"));

            var data = message.data;
            var options = EmbeddedResourceLoader.LoadJSON("options-empty.json");

            return runner.runCompositionInsertTransaction(data, options).status;
        }

        /// <summary>
        /// Checks the whole message path: the automaton parses the text, runs the command and
        /// writes a reply, which is parsed again; success requires the reply command to be OK.
        /// </summary>
        public bool SystemComplex_InsertFloorOverwrite_Test()
        {
            var runner = new UserCommandRunner(uiApplication);
            runner.PrepareRunner();

            CommunicationAutomaton automaton = new CommunicationAutomaton();
            automaton.SetCommandRunner(runner);

            var message = EmbeddedResourceLoader.LoadFile("floor-inset-overwrite.txt");
            string response = "";

            automaton.ProcessMessage(message, out response);

            // The reply uses the same message format as the request, so PipeMessage can parse it.
            var pipeMessageResult = new PipeMessage(response);

            return (pipeMessageResult.command == PipeMessage.ECommand.OK);
        }

        /// <summary>
        /// Selects the floors, then sends the floor apply message with the overwrite option through
        /// the automaton.
        /// </summary>
        public bool SystemComplex_ApplyFloorOverwrite_Test()
        {
            var runner = new UserCommandRunner(uiApplication);
            runner.PrepareRunner();

            FakeUserActions.SelectAllOfType<Floor>(uiApplication.ActiveUIDocument, true);

            CommunicationAutomaton automaton = new CommunicationAutomaton();
            automaton.SetCommandRunner(runner);

            var message = EmbeddedResourceLoader.LoadFile("floor-apply-overwrite.txt");
            string response = "";

            automaton.ProcessMessage(message, out response);

            var pipeMessageResult = new PipeMessage(response);

            return (pipeMessageResult.command == PipeMessage.ECommand.OK);
        }

        /// <summary>
        /// Selects the ceilings and sends the ceiling apply message; passes only when the reply
        /// command is OK.
        /// </summary>
        public bool SystemComplex_ApplyCeilingNormal_Test()
        {
            var runner = new UserCommandRunner(uiApplication);
            runner.PrepareRunner();

            FakeUserActions.SelectAllOfType<Ceiling>(uiApplication.ActiveUIDocument, true);

            CommunicationAutomaton automaton = new CommunicationAutomaton();
            automaton.SetCommandRunner(runner);

            var message = EmbeddedResourceLoader.LoadFile("ceiling-apply-normal.txt");
            string response = "";

            automaton.ProcessMessage(message, out response);

            var pipeMessageResult = new PipeMessage(response);

            return (pipeMessageResult.command == PipeMessage.ECommand.OK);
        }

        public bool SystemComplex_ApplyRoofOverwrite_Test()
        {
            var runner = new UserCommandRunner(uiApplication);
            runner.PrepareRunner();

            // RoofBase is the common Revit base of footprint and extrusion roofs, so both kinds
            // are selected.
            FakeUserActions.SelectAllOfType<RoofBase>(uiApplication.ActiveUIDocument, true);

            CommunicationAutomaton automaton = new CommunicationAutomaton();
            automaton.SetCommandRunner(runner);

            var message = EmbeddedResourceLoader.LoadFile("roof-apply-overwrite.txt");
            string response = "";

            automaton.ProcessMessage(message, out response);

            var pipeMessageResult = new PipeMessage(response);

            return (pipeMessageResult.command == PipeMessage.ECommand.OK);
        }
    }
}
