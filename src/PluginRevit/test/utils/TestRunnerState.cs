using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TestRunnerState.shared
{
    /// <summary>
    /// State of one test as the tester clients show it.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ETestStatus
    {
        NONE,
        WAIT,
        SUCCESS,
        FAIL
    }

    /// <summary>
    /// A receiver of the runner's state, sent whole on every update.
    /// </summary>
    public interface ITesterClient
    {
        void sendUpdate(TesterStateData data);
    }

    /// <summary>
    /// The opened document and how many elements of each kind it holds.
    /// </summary>
    public class OpenedDocumentInfo
    {
        [JsonProperty("pathname")]
        public string pathname;
        [JsonProperty("items")]
        public Dictionary<string, int> items = new Dictionary<string, int>();

        public void setDocumentPathname(string pathname)
        {
            this.pathname = pathname;
        }

        public void addDocumentItem(string name, int count)
        {
            items[name] = count;
        }
    }

    /// <summary>
    /// One snapshot of the runner: the connected application, its document and every test with its status.
    /// </summary>
    public class TesterStateData
    {
        public class TestItem
        {
            [JsonProperty("name")]
            public string name;
            [JsonProperty("status")]
            public ETestStatus status;
        }

        [JsonProperty("connectedApp")]
        public string connectedAppName;
        [JsonProperty("document")]
        public OpenedDocumentInfo openedDocumentInfo;
        [JsonProperty("tests")]
        public List<TestItem> tests = new List<TestItem>();

        public void setConnectedAppName(string name)
        {
            connectedAppName = name;
        }

        public void setOpenedDocumentInfo(OpenedDocumentInfo info)
        {
            openedDocumentInfo = info;
        }

        public void addTestItem(string name, int status)
        {
            tests.Add(new TestItem { name = name, status = (ETestStatus)status });
        }

        public string serializeMessage(Formatting formatting)
        {
            return JsonConvert.SerializeObject(this, formatting);
        }
    }
}
