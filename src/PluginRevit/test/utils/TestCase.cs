using System;
using TestRunnerState.shared;

namespace PluginRevit.test.utils
{
    /// <summary>
    /// Test Case with result status
    /// </summary>
    public class TestCase
    {
        private Func<ETestStatus> function;
        public string name { get; set; }
        public ETestStatus status { get; set; }

        /// <summary>
        /// Test case constructor
        /// </summary>
        /// <param name="name">The test display name</param>
        /// <param name="func">The test function passed by lambda expression or anonymous function</param>
        public TestCase(string name, Func<ETestStatus> func)
        {
            this.name = name;
            this.function = func;
            // Stays NONE until run() assigns a result; TestRunner sets WAIT just before calling
            // run().
            this.status = ETestStatus.NONE;
        }

        /// <summary>
        /// Calls the test function and returns status
        /// </summary>
        /// <returns>Test function return status</returns>
        public ETestStatus run()
        {
            // Any exception from the test function is recorded as FAIL, so a throwing test does
            // not stop the runner from moving on to later tests.
            try
            {
                status = this.function();
                return status;
            }
            catch (Exception)
            {
                status = ETestStatus.FAIL;
                return status;
            }
        }
    }
}
