using System;
using System.Drawing;
using Newtonsoft.Json.Linq;
using PluginQuabevan;
using Xunit;

// The rules the jobs rest on.
public class RuleTests
{
    [Fact]
    public void StripTagsDropsTagsButKeepsComparisons()
    {
        Assert.Equal("bold text", Controller.StripTags("<b>bold</b> <!-- note -->text"));
        Assert.Equal("a < b, x<=y, <ř", Controller.StripTags("a < b, x<=y, <ř"));
        // An unclosed tag removes the rest.
        Assert.Equal("cut ", Controller.StripTags("cut <span rest"));
    }

    [Fact]
    public void HexToColorReadsSixOrThreeDigits()
    {
        Assert.Equal(Color.FromArgb(255, 128, 0), Controller.HexToColor("#FF8000"));
        Assert.Equal(Color.FromArgb(0, 255, 0), Controller.HexToColor("0f0"));
        Assert.Equal(Color.FromArgb(0, 0, 0), Controller.HexToColor("#12345"));
        Assert.Throws<FormatException>(() => Controller.HexToColor("GG0000"));
    }

    [Fact]
    public void LayerThatCannotBeReadFailsTheWholeComposition()
    {
        JObject floor = JObject.Parse(JobTests.Floor);
        ((JArray)floor["MaterialsThicknesses"]).RemoveAt(1);

        Assert.Equal(0, new Compositions(null, null).Insert(floor, new ZenverixFloorLayerResponse()));
    }
}
