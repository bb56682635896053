/*
 * Checks RenderCatalog as read back from a catalogue JSON string. It covers which settings and
 * engines survive parsing, how given values resolve against a setting's values and labels, and how
 * a set is summarised and described. It also covers which documents are not catalogues at all.
 * Problems go into the caller's list rather than being thrown.
 */
using Prilalor.Core;
using Prilalor.Core.Catalog;
using Prilalor.Core.Mcp;
using Xunit;

namespace Prilalor.Tests.Core;

public class CatalogTests
{
    // A catalogue as prilalor answers get_render_options, the way the Settings component reads one back.
    const string Json = """
        {"engine":{"id":"v4","name":"Studio"},"expert":"interior","price":{"render":8},
         "settings":[
           {"name":"view","label":"View","values":[{"value":"elevation","label":"Elevation"},{"value":"auto","label":"Auto"}],"default":"missing"},
           {"name":"light","label":"Light","values":[{"value":"dusk","label":"Evening"},{"value":"noon"}],"default":"noon","shown_when":"outside"},
           {"name":"empty","values":[]},
           {"label":"no name","values":[{"value":"x"}]}],
         "engines":[{"id":"v4","name":"Studio","credits":8,"default":true},{"id":"fast","credits":2,"available":false},{"name":"no id"}],
         "references":{"max":3}}
        """;

    [Fact]
    public void ACatalogReadBackResolvesGivenSettingsAndSummarisesThem()
    {
        var catalog = PrilalorApi.CatalogFromJson(Json)!;
        // The setting with no values and the one with no name are dropped, and so is the engine
        // with no id.
        Assert.Equal(["view", "light"], catalog.SettingNames);
        Assert.Equal(["v4", "fast"], catalog.Engines.Select(e => e.Id));
        Assert.False(catalog.Engines[1].Available);
        Assert.Equal(3, catalog.MaxReferences);

        var problems = new List<string>();
        // Values are trimmed and matched ignoring case, against either a value or its label, so
        // "evening" resolves to dusk. A setting the catalogue does not know is dropped without a
        // problem.
        var set = catalog.Resolve(new Dictionary<string, string>
        {
            ["view"] = " ELEVATION ", ["light"] = "evening", ["unknown"] = "x",
        }, problems);

        Assert.Empty(problems);
        Assert.Equal("elevation", set.Values["view"]);
        Assert.Equal("dusk", set.Values["light"]);
        Assert.False(set.Values.ContainsKey("unknown"));
        // Fits compares mode and engine with the catalogue's expert and engine id, ignoring case;
        // the catalogue is for interior, so exterior does not fit.
        Assert.True(set.Fits("Interior", "V4"));
        Assert.False(set.Fits("exterior", null));
        // The headline gives engine name, expert and render price; each chosen setting follows as
        // its label, the value's label and the value.
        Assert.Equal("Studio interior · 8 credits\nView: Elevation (elevation)\nLight: Evening (dusk)", catalog.Summary(set));
        Assert.Equal("Studio interior · 8 credits: every setting on prilalor's default.", catalog.Summary(RenderSettingsSet.Empty));
    }

    [Fact]
    public void RefusedValuesUnreadableCatalogsAndStartingCardsFollowTheirRules()
    {
        var catalog = PrilalorApi.CatalogFromJson(Json)!;
        var problems = new List<string>();
        // A blank value counts as not given and raises no problem. Only a value that matches
        // nothing is refused, and it is then left out of the set.
        var set = catalog.Resolve(new Dictionary<string, string> { ["view"] = "sideways", ["light"] = "  " }, problems);
        Assert.Empty(set.Values);
        Assert.Equal(["View: \"sideways\" is not one of Elevation, Auto."], problems);

        // A default that is not listed falls to "auto"; a listed default wins.
        Assert.Equal(1, catalog.Find("view")!.StartIndex());
        Assert.Equal(1, catalog.Find("light")!.StartIndex());
        // A value with no label is shown by its value alone, as noon is here.
        Assert.Equal("Light: Evening (dusk), noon. A value or a label. Empty: prilalor's default (Studio starts on noon). Applies when outside.",
            catalog.Find("light")!.Describe());

        // A catalogue with no engine id or no price is not one.
        Assert.Null(PrilalorApi.CatalogFromJson("""{"engine":{"id":"v4"}}"""));
        Assert.Null(PrilalorApi.CatalogFromJson("""{"engine":"v4","price":{"render":8}}"""));
        Assert.Null(PrilalorApi.CatalogFromJson("[1]"));
        Assert.Null(PrilalorApi.CatalogFromJson("not json"));

        // A blank mode is exterior; a known mode is trimmed and lower-cased, and any other gives
        // null.
        Assert.Equal("exterior", RenderCatalog.NormalizeMode(" "));
        Assert.Equal("interior", RenderCatalog.NormalizeMode(" Interior"));
        Assert.Null(RenderCatalog.NormalizeMode("kitchen"));
    }
}
