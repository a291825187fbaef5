/*
 * Carries a command's outcome as an id, a status and a list of messages, serialized to JSON with
 * the fields in that order. The static factories preset the status, and AddMessage returns the
 * same instance so messages can be chained onto a factory call.
 */
using Newtonsoft.Json.Linq;

namespace PluginRevit;

using Newtonsoft.Json;

public class UserCommandResult
{
    public enum ECommandResult {
        SUCCESS,
        FAIL,
        EXISTS,
        SYSTEM_FAIL
    }
    [JsonProperty("id", Order = 1)]
    public int id;
    /// <summary>
    /// The status is written as its enum name, for example "SYSTEM_FAIL", rather than as the number
    /// 3.
    /// </summary>
    [JsonProperty("status", Order = 2)]
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public ECommandResult status = ECommandResult.FAIL;
    [JsonProperty("messages", Order = 3)]
    public JArray messages = new();

    public UserCommandResult(ECommandResult status = ECommandResult.FAIL, int id = 0)
    {
        this.status = status;
        this.id = id;
    }

    public UserCommandResult AddMessage(string message)
    {
        this.messages.Add(message);
        return this;
    }

    /// <summary>
    /// Failure results carry id 0.
    /// </summary>
    public static UserCommandResult CreateFail()
    {
        return new UserCommandResult(ECommandResult.FAIL, 0);
    }
    public static UserCommandResult CreateSystemFail()
    {
        return new UserCommandResult(ECommandResult.SYSTEM_FAIL, 0);
    }
    public static UserCommandResult CreateSuccess(int id)
    {
        return new UserCommandResult(ECommandResult.SUCCESS, id);
    }
    public static UserCommandResult CreateExists(int id = 0)
    {
        return new UserCommandResult(ECommandResult.EXISTS, id);
    }

    public override string ToString()
    {
        return JsonConvert.SerializeObject(this);
    }
}
