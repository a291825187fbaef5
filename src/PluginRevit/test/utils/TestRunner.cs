using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using TestRunnerState.shared;

namespace PluginRevit.test.utils
{
    /// <summary>
    /// A test runner for Revit to run test automation, currently supports document states.
    /// </summary>
    class TestRunner
    {
        private UIApplication uiApplication;
        string documentPath;
        private UIDocument uiDocument;
        OpenedDocumentInfo openedDocumentInfo;
        List<TestCase> tests;
        List<ITesterClient> testerClientList;

        /// <summary>
        /// Testing starter
        /// </summary>
        /// <param name="uiApp"></param>
        public TestRunner(UIApplication uiApp)
        {
            this.uiApplication = uiApp;
            this.tests = new List<TestCase>();
            this.testerClientList = new List<ITesterClient>();
        }

        /// <summary>
        /// The document path or project name
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public TestRunner setDocumentPath(string path)
        {
            this.documentPath = path;
            return this;
        }

        /// <summary>
        /// setup a test by name and function to pass as a lambda expression or anonymous function
        /// </summary>
        /// <param name="name">The display name of the test</param>
        /// <param name="func">the test function handler</param>
        /// <returns></returns>
        public TestRunner registerTest(string name, Func<ETestStatus> func)
        {
            this.tests.Add(new TestCase(name, func));
            return this;
        }

        /// <summary>
        /// Allows to increase testing with more analysis like Revit Batch processes scheduler
        /// </summary>
        /// <param name="testerClient"></param>
        /// <returns></returns>
        public TestRunner addTesterClient(ITesterClient testerClient)
        {
            if(testerClient == null)
            {
                // A null client is rejected here, at registration, rather than failing later
                // inside sendUpdate.
                throw new ArgumentNullException(nameof(testerClient), "addTesterClient client is null");
            }
            this.testerClientList.Add(testerClient);
            return this;
        }

        /// <summary>
        /// Must succeed before run(): it sets uiDocument and openedDocumentInfo. If opening fails
        /// it returns false without sending any update.
        /// </summary>
        public bool prepare()
        {
            if (!openDocument())
                return false;

            readDocumentInfo();
            // The first update shows the element counts together with every registered test still
            // at NONE.
            sendUpdate();
            return true;
        }

        /// <summary>
        /// runs the tests or prepare for batch testing processes
        /// </summary>
        public bool run()
        {
            bool success = true;
            foreach (var test in tests)
            {
                // WAIT is broadcast before the test runs so viewers can show which test is in
                // progress. The result only goes out with the next test's WAIT or the final
                // update.
                test.status = ETestStatus.WAIT;
                sendUpdate();

                // run test
                test.run();

                // Only FAIL marks the run as failed; any other status keeps success true, and an
                // empty test list returns true.
                if(test.status == ETestStatus.FAIL)
                {
                    success = false;
                }
            }

            // End testing
            sendUpdate();
            return success;
        }

        /// <summary>
        /// Open demo document to demonstrate opened document status check.
        /// </summary>
        private Boolean openDocument()
        {
            try
            {
                // Open errors are shown in a dialog and reported as false instead of propagating.
                this.uiDocument = uiApplication.OpenAndActivateDocument(documentPath);
                if (this.uiDocument != null)
                {
                    return true;
                }
            }
            catch(Exception e)
            {
                TaskDialog.Show("Could not be opened", e.Message);
            }

            return false;
        }

        /// <summary>
        /// Call doc.Close
        /// </summary>
        public void closeDocument()
        {
            // Needs a successful prepare(); before that uiDocument is null.
            this.uiDocument.Document.Close();
        }

        /// <summary>
        /// Address document architectural items
        /// </summary>
        private void readDocumentInfo()
        {
            openedDocumentInfo = new OpenedDocumentInfo();

            // Document path or project name
            openedDocumentInfo.setDocumentPathname(this.uiDocument.Document.PathName);

            // Each count replaces the user selection, so only the last type counted is left
            // selected. The CeilingAndFloor count overlaps the floor and ceiling counts above it.
            this.addDocumentItem<Wall>();
            this.addDocumentItem<Floor>();
            this.addDocumentItem<RoofBase>();
            this.addDocumentItem<Ceiling>();
            this.addDocumentItem<CeilingAndFloor>();
        }

        /// <summary>
        /// List document items in a UI window
        /// </summary>
        /// <typeparam name="ElType"></typeparam>
        /// <param name="name"></param>
        private void addDocumentItem<ElType>(string name = null)
        {
            if (name == null)
            {
                name = typeof(ElType).Name;
            }
            int count = FakeUserActions.SelectAllOfType<ElType>(uiDocument, true);
            openedDocumentInfo.addDocumentItem(name, count);
        }

        /// <summary>
        /// send update to TesterUI client
        /// </summary>
        private void sendUpdate()
        {
            // A new state object carrying every test is built for each update, so each message is
            // a full snapshot rather than a change list.
            TesterStateData state = new TesterStateData();

            // Setup connected app
            state.setConnectedAppName("Revit");

            // Send Revit document attached item
            state.setOpenedDocumentInfo(this.openedDocumentInfo);

            // All test inits
            foreach (TestCase test in tests)
            {
                // The status is sent as its integer enum value.
                state.addTestItem(test.name, (int)test.status);
            }

            // Send state to connected clients
            foreach (var item in testerClientList)
            {
                // Clients are called in registration order. An exception from one skips the
                // remaining clients and propagates to the caller of prepare or run.
                item.sendUpdate(state);
            }
        }
    }
}
