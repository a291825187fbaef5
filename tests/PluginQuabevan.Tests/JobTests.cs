using System.Reflection;
using Ck2dMgd;
using Newtonsoft.Json.Linq;
using PluginQuabevan;
using Xunit;

// The three jobs behind a catalogue pick, as the browser's pipe message reaches them.
public class JobTests
{
    internal const string Floor = @"{
      'nazev': 'Floor A',
      'MaterialsThicknesses': [0.05, 0.2],
      'bim_materials': [
        { 'data': { 'nazev': 'Screed', 'lambdad': 1.2, 'plugin_data': {
            'CutPattern': { 'nazev': 'BETON', 'revit_data': { 'type': 'drafting' } },
            'CutPatternColor': '#FF0000' } } },
        { 'data': { 'nazev': 'Insulation', 'plugin_data': { 'CutPattern': { 'nazev': 'IZOLACE' } } } }
      ] }";

    const string Material = @"{ '__params': [
        { 'label': '<b>Thickness</b>', 'value': '20', 'beforeValue': 'Ø', 'afterValue': 'mm' },
        { 'label': 'Density', 'value': '<i>1800</i>', 'beforeValue': '', 'afterValue': 'kg/m3' },
        { 'label': 'Density', 'value': '999' },
        { 'label': 'No value' },
        { 'value': 'no label' } ] }";

    [Fact]
    public void PickedCompositionBecomesFloorLayers()
    {
        Browser browser = Receive("skladby", "insert", Floor, new ZenverixFloorLayerResponse());

        Assert.Equal(1, ReplyState(browser));
        var response = browser.response;
        Assert.Equal("Floor A", response.structName);
        Assert.Equal(2, response.structLays.Length);
        ZenverixFloorLayer screed = response.structLays[0], insulation = response.structLays[1];
        // The colour is plain red-green-blue, without alpha.
        Assert.Equal(("Screed", 0.05, 1.2, "BETON", 0xFF0000),
            (screed.m_layName, screed.m_layWidthM, screed.m_layLambda, screed.m_layFiling, screed.m_layColorRGB));
        Assert.Equal(ZenverixFloorLayer.LayType.kSideTek, screed.m_layType);
        // No lambdad, a CutPattern without revit_data.type, no CutPatternColor.
        Assert.Equal(("Insulation", 0.2, 0.0, (string)null, 0),
            (insulation.m_layName, insulation.m_layWidthM, insulation.m_layLambda, insulation.m_layFiling, insulation.m_layColorRGB));
    }

    // A picked material, or a picked composition asked for its bubble, gives its parameters.
    [Theory]
    [InlineData("materialy")]
    [InlineData("skladby")]
    public void PickedItemBecomesLabelValuePairs(string subtype)
    {
        Browser browser = Receive(subtype, "insert", Material, new ZenverixBubblePairResponse());

        Assert.Equal(1, ReplyState(browser));
        Assert.Collection(browser.response.bubblePairs,
            p => Assert.Equal(("Thickness", "Ø 20 mm"), (p.m_name, p.m_value)),
            p => Assert.Equal(("Density", "1800 kg/m3"), (p.m_name, p.m_value)));
    }

    [Fact]
    public void CommandWithoutItsOwnMethodOrThatThrowsFailsAndAnUnclaimedOneGetsTheEmptyReply()
    {
        // Neither controller has its own Apply/Replace: the base returns 0, so FAILED.
        Assert.Equal(0, ReplyState(Receive("skladby", "apply", Floor, new ZenverixFloorLayerResponse())));
        // A composition without bim_materials throws in Insert: FAILED as well.
        Assert.Equal(0, ReplyState(Receive("skladby", "insert", "{ 'nazev': 'Floor A' }", new ZenverixFloorLayerResponse())));
        // A command no handler claims keeps -1: the empty reply.
        Assert.Equal(-1, ReplyState(Receive("skladby", "close", Floor, new ZenverixFloorLayerResponse())));
    }

    // What BrowserMessageCommunicationLoop does with one received message, without the pipe
    // (on Linux it cannot be created): wire the handler, parse, trigger.
    static Browser Receive(string subtype, string command, string data, ResponseData response)
    {
        var browser = new Browser(response) { evHandler = new PluginQuabevan.EventHandler() };
        browser.evHandler.on("receivePipeMessage", browser.receivePipeMessage);
        var message = new JObject { ["type"] = subtype, ["command"] = command, ["messageId"] = "m1",
                                    ["data"] = JObject.Parse(data), ["options"] = new JObject() };
        var ev = new Event("receivePipeMessage");
        ev.set("message", new PipeMessage("purejson|" + message.ToString()));
        browser.evHandler.trigger(ev);
        return browser;
    }

    // The loop sends "" at -1, OK at 1 and FAILED otherwise from this private field.
    static int ReplyState(Browser browser) =>
        (int)typeof(Browser).GetField("ok", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(browser);
}
