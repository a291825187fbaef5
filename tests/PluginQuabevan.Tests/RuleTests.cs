/*
 * Checks two rules: StripTags removes markup and HTML comments but leaves comparison signs, and
 * Compositions.Insert inserts nothing when a layer cannot be read.
 */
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
    public void LayerThatCannotBeReadFailsTheWholeComposition()
    {
        JObject floor = JObject.Parse(JobTests.Floor);
        ((JArray)floor["MaterialsThicknesses"]).RemoveAt(1);

        // With the second thickness removed, one layer has no width, and Insert is expected to
        // return 0.
        Assert.Equal(0, new Compositions(null, null).Insert(floor, new ZenverixFloorLayerResponse()));
    }
}
