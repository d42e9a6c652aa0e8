/*
 * Checks listing and removing craft on the world shipped with the loader. Each test starts a fresh
 * game, so removals never carry over between tests. Within a game, the area, body, site and filter
 * values persist between `Debris` requests, so each request changes only what it names. Removal
 * acts on the craft currently listed.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace DebrisSweep.Tests;

// The manual sweep by body, round a site and by lasso, AUTO, and the rules that they rest on, on the shipped world.
public class Sweeps
{
    /// <summary>
    /// The state's `craft` array is read in order, and the tests compare those orders exactly.
    /// Other test classes reuse this helper.
    /// </summary>
    internal static string[] Ids(JsonObject state) => state["craft"]!.AsArray().Select(c => (string)c!["id"]!).ToArray();

    [Fact]
    public void BodySweep_RemovesTheListedCraftAndNoOthers()
    {
        using var game = new Game().Start();
        Assert.Equal(new[] { "adapter1", "fairing2" }, Ids(game.Debris("""{"bodies":["Moon","Sun"]}""")));
        // `remove` takes the two craft listed by the previous request.
        Assert.Equal(2, (int)game.Debris("""{"remove":true}""")["removed"]!);
        game.Ask("wait 0.1");
        // After the wait, only the four craft round other bodies remain.
        Assert.Equal(new[] { "stage1", "fairing3", "stage2", "fairing1" }, Ids(game.Debris("""{"all_bodies":true}""")));
        Assert.Contains("removed 2 craft: adapter1, fairing2", game.Log);
    }

    [Fact]
    public void SiteSweep_SnapsTheRadiusAndLeavesTheCraftOutside()
    {
        using var game = new Game().Start();
        var state = game.Debris("""{"area":"site","body":"Earth","site":"pad","radius_m":300000}""");
        // The site sweep was asked for 300000 m and answers with 100000 m as the radius in use.
        Assert.Equal(100000, (double)state["radius_m"]!);
        Assert.Equal(new[] { "pad", "pole" }, state["sites"]!.AsArray().Select(s => (string)s!));
        Assert.Empty(Ids(state));
        // Only the radius changes here, because the body, site and area persist from the request
        // above.
        Assert.Equal(new[] { "stage1", "fairing3" }, Ids(game.Debris("""{"radius_m":900000}""")));
        // A site that the body does not have lists nothing.
        Assert.Empty(Ids(game.Debris("""{"body":"Moon","site":"pad","radius_m":1e7}""")));
    }

    [Fact]
    public void LassoSweep_ListsTheCraftInsideTheLoopInTheMapViewOnly()
    {
        using var game = new Game().Start();
        game.Debris("""{"open":true,"area":"lasso","view":"map","press":"draw"}""");
        game.Ask("wait 0.1");
        Assert.True((bool)game.Debris("{}")["lasso_armed"]!);
        // Five samples are sent, but the release repeats the fourth corner, so the loop keeps four
        // points.
        game.Debris("""{"mouse":[790,340,1, 830,340,1, 830,380,1, 790,380,1, 790,380,0]}""");
        game.Ask("wait 0.5");
        var state = game.Debris("{}");
        Assert.Equal(4, (int)state["loop_points"]!);
        Assert.Equal(new[] { "stage1", "fairing3" }, Ids(state));
        // The same loop, given directly but in the cockpit view, lists nothing.
        Assert.Empty(Ids(game.Debris("""{"view":"cockpit","loop":[790,340, 830,340, 830,380, 790,380]}""")));
    }

    [Fact]
    public void Auto_RemovesTheMatchingCraftWhileThePanelIsClosed()
    {
        using var game = new Game().Start();
        game.Debris("""{"test_eva":"ship"}""");
        var auto = game.Debris("""{"auto":true,"auto_every_s":10,"auto_bodies":["Earth"],"auto_no_command":false,"auto_no_docking":true}""")["auto"]!;
        Assert.Equal(10, (double)auto["every_s"]!);
        game.Ask("wait 9.5");
        // At 9.5 s of a 10 s interval, no run has happened yet, so `last_ago_s` is null.
        Assert.Null(game.Debris("{}")["auto"]!["last_ago_s"]);
        game.Ask("wait 1");
        var state = game.Debris("""{"all_bodies":true,"crews":true}""");
        Assert.Equal("closed", (string)state["panel"]!);
        // Earth holds five of the seven craft listed under `any` in the filter test, and all five
        // go. The Moon and Sun craft, adapter1 and fairing2, remain, and the panel was closed
        // throughout.
        Assert.Equal(5, (int)state["auto"]!["last_count"]!);
        Assert.Equal(new[] { "adapter1", "fairing2" }, Ids(state));
        // Crewed craft survive AUTO: Ada's EVA craft, the flown `ship` and `pod1` all keep their
        // kittens.
        Assert.Equal(new[] { "eva_Ada", "ship", "pod1" }, new[] { "Ada", "Bo", "Cy" }.Select(k => (string)state["crews"]![k]!));
    }

    [Fact]
    public void Filters_AllOrAny_NothingUnticked_CrewedOnAsk_NeverTheFlownCraftOrAKittenOutside()
    {
        using var game = new Game().Start();
        game.Debris("""{"test_eva":"ship"}""");
        game.Ask("wait 0.1");
        // With `no_engine` on as well, only the fairings and the adapter match.
        Assert.Equal(new[] { "fairing3", "fairing1", "adapter1", "fairing2" }, Ids(game.Debris("""{"all_bodies":true,"no_engine":true}""")));
        // With `any`, a craft needs to meet just one ticked filter, which lists seven craft.
        Assert.Equal(new[] { "stage1", "fairing3", "stage2", "fairing1", "probe1", "adapter1", "fairing2" }, Ids(game.Debris("""{"any":true}""")));
        // With both unticked, nothing is listed at all.
        Assert.Empty(Ids(game.Debris("""{"no_command":false,"no_engine":false}""")));
        // `no_docking` drops adapter1 from the seven.
        Assert.Equal(new[] { "stage1", "fairing3", "stage2", "fairing1", "probe1", "fairing2" }, Ids(game.Debris("""{"no_docking":true}""")));
        // `crewed` adds pod1, but the flown ship and Ada's EVA craft are still never listed.
        Assert.Equal(new[] { "pod1", "stage1", "fairing3", "stage2", "fairing1", "probe1", "fairing2" }, Ids(game.Debris("""{"crewed":true}""")));
    }
}
