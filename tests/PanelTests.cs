/*
 * Works the debris panel the way a user does, by mouse. `Click` reads a button's rectangle from
 * the state JSON, sends a press and release at its centre, waits, and returns the fresh state, so
 * each step feeds the next.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace DebrisSweep.Tests;

// The panel, worked by clicks on the rectangles that its state gives.
public class PanelTests
{
    private static JsonObject Click(Game game, JsonObject state, string button)
    {
        // Each rectangle holds two corners: x at 0 and 2, y at 1 and 3. For [100, 200, 140, 220]
        // the click lands at (120, 210).
        var r = state["buttons"]![button]!.AsArray().Select(n => (double)n!).ToArray();
        double x = (r[0] + r[2]) / 2, y = (r[1] + r[3]) / 2;
        // Mouse samples are x, y and a button flag; 1 then 0 at the same point makes a click.
        game.Debris($$"""{"mouse":[{{x}},{{y}},1, {{x}},{{y}},0]}""");
        game.Ask("wait 0.1");
        return game.Debris("{}");
    }

    [Fact]
    public void Panel_OpensMinimizesClosesAndMovesByClicks()
    {
        using var game = new Game().Start();
        game.Ask("wait 0.1");
        // While SpatialHud's menu is active, no debris button is listed; turning it off makes it
        // appear.
        Assert.False(game.Debris("{}")["buttons"]!.AsObject().ContainsKey("debris"));
        game.Ask("hud active off");
        game.Ask("wait 0.1");
        var state = Click(game, game.Debris("{}"), "debris");
        Assert.Equal("open", (string)state["panel"]!);
        state = Click(game, state, "min");
        Assert.Equal("minimized", (string)state["panel"]!);
        state = Click(game, state, "close");
        Assert.Equal("closed", (string)state["panel"]!);

        game.Debris("""{"press":"nosuch"}""");
        game.Ask("wait 0.1");
        // An unknown press is reported by name under `missed_press` on the next request.
        Assert.Equal("nosuch", (string)game.Debris("""{"press":"debris"}""")["missed_press"]!);
        game.Ask("wait 0.1");
        // Dragged by the title from (960, 240) to (1000, 300): the top left was at (947.2, 230.4).
        game.Debris("""{"mouse":[960,240,1, 980,270,1, 1000,300,1, 1000,300,0]}""");
        game.Ask("wait 0.2");
        state = game.Debris("{}");
        // Dragging by (40, 60) puts the top left at (987.2, 290.4). The asserted fractions equal
        // 987.2/1280 and 290.4/720.
        Assert.Equal(0.7713, (double)state["x"]!, 3);
        Assert.Equal(0.4033, (double)state["y"]!, 3);
        Assert.Contains("x = 0.771", File.ReadAllText(game.SettingsFile));
    }

    [Fact]
    public void RemoveClick_RemovesWhatTheListShows()
    {
        using var game = new Game().Start();
        game.Debris("""{"open":true,"bodies":["Moon"]}""");
        game.Ask("wait 0.1");
        Click(game, game.Debris("{}"), "remove");
        // With Moon selected, the remove button leaves the same four craft as the body sweep does.
        Assert.Equal(new[] { "stage1", "fairing3", "stage2", "fairing1" }, Sweeps.Ids(game.Debris("""{"all_bodies":true}""")));
    }
}
