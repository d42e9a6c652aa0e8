/*
 * Each test starts a fresh game and judges start-up behaviour from the log, the state JSON and the
 * settings file. Covered are registration with KsaBridge and SpatialHud's menu, hiding the panel
 * while another mod's scenario runs, and reading and rewriting settings. Also checked are errors
 * answered as JSON and the set-ups that put a craft in orbit and a kitten outside.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace DebrisSweep.Tests;

// Start, staying hidden, the settings file, SpatialHud's menu, KsaBridge's errors and the test set-ups.
public class StartTests
{
    [Fact]
    public void Start_LoadsTheModAndRegistersItWithKsaBridge()
    {
        using var game = new Game().Start();
        // A fresh start lists no craft, since no area is chosen yet.
        Assert.Equal(0, (int)game.Debris("{}")["count"]!);
        Assert.Contains("info DebrisSweep 1.0.0.0 loaded", game.Log);
        Assert.Contains("KsaBridge found: debris registered", game.Log);
        Assert.Contains("in SpatialHud's panel menu", game.Log);
    }

    [Theory]
    [InlineData("\nrocket spawn\nwarm up\n", true)]
    [InlineData("\n", true)]
    [InlineData("rocket spawn\n\nprobe SPAWN\n", false)]
    public void AnotherModsTest_HidesThePanelUnlessItOnlySpawns(string scenario, bool hidden)
    {
        using var game = new Game();
        // The scenario is written before `Start`, so it is present when the mod loads. Only the
        // third case, whose non-blank lines each contain "spawn" in any case, leaves the panel
        // shown.
        game.Write("logs/other_scenario.txt", scenario);
        game.Start();
        game.Ask("hud active off");
        game.Ask("wait 0.1");
        Assert.Equal(!hidden, game.Debris("{}")["buttons"]!.AsObject().ContainsKey("debris"));
        // The menu entry reports value 2 in every case. The menu test shows that setting 0 opens
        // the panel.
        Assert.Equal("debris (DEBRIS) 2", game.Ask("menu"));
    }

    [Fact]
    public void Settings_AreReadClampedAndRewrittenOnAChange()
    {
        using var game = new Game();
        // Out-of-range values are clamped: scale 3 is read back as 2.2, x 1.5 as 0.98, and an
        // interval of 50 s as 60. Bodies have the blank entry dropped and are sorted. The unknown
        // key is not written back.
        game.Write("DebrisSweep/settings.txt", "scale = 3\nx = 1.5\npanel = minimized\nauto_every_s = 50\nauto_bodies = Moon, ,Earth\nbogus = 1\n");
        game.Start();
        var state = game.Debris("{}");
        Assert.Equal(0.98, (double)state["x"]!);
        Assert.Equal("minimized", (string)state["panel"]!);
        Assert.Equal(60, (double)state["auto"]!["every_s"]!);
        Assert.Equal(new[] { "Earth", "Moon" }, state["auto"]!["bodies"]!.AsArray().Select(b => (string)b!));

        // Any change made through KsaBridge rewrites the whole file from the current settings.
        game.Debris("""{"auto":true}""");
        var file = File.ReadAllText(game.SettingsFile);
        Assert.Contains("scale = 2.2\n", file);
        Assert.Contains("panel = minimized\n", file);
        Assert.Contains("auto = true\n", file);
        Assert.Contains("auto_bodies = Earth, Moon\n", file);
        Assert.DoesNotContain("bogus", file);
    }

    [Fact]
    public void SpatialHudMenu_SetsThePanelAndLendsItsOutline()
    {
        using var game = new Game().Start();
        // Setting the SpatialHud entry to 0 opens the panel and saves that to the settings file.
        Assert.Equal("debris (DEBRIS) 0", game.Ask("menu debris 0"));
        Assert.Equal("open", (string)game.Debris("{}")["panel"]!);
        Assert.Contains("panel = open", File.ReadAllText(game.SettingsFile));

        var shot = Path.Combine(game.Documents, "shot.svg");
        game.Ask("wait 0.1");
        game.Ask("shot " + shot);
        // Without SpatialHud's outline flag, the SVG shot has no unfilled shape; `hud outline on`
        // turns the flag on and one appears.
        Assert.DoesNotContain("fill=\"none\"", File.ReadAllText(shot));
        game.Ask("hud outline on");
        game.Ask("wait 0.1");
        game.Ask("shot " + shot);
        Assert.Contains("fill=\"none\"", File.ReadAllText(shot));
    }

    [Fact]
    public void KsaBridge_AnswersWrongValuesAsErrors()
    {
        using var game = new Game().Start();
        // A wrong value comes back as an `error` field in the answer, not as a failed process.
        Assert.Equal("panel is open, minimized or closed", (string)game.Debris("""{"panel":"big"}""")["error"]!);
        Assert.Equal("area is body, site or lasso", (string)game.Debris("""{"area":"ring"}""")["error"]!);
        Assert.Equal("no craft 'nope' in the vehicle library", (string)game.Debris("""{"test_orbit":{"craft":"nope","body":"Moon"}}""")["error"]!);
        // The error for an unknown body lists the bodies that exist.
        Assert.StartsWith("no body 'Mars'; there are: Sun, Earth, Moon", (string)game.Debris("""{"test_orbit":{"craft":"stage","body":"Mars"}}""")["error"]!);
        // An unknown command still gets a one-line answer, which keeps the command and answer
        // stream in step.
        Assert.Contains("error", game.Ask("nosuch {}"));
    }

    [Fact]
    public void TestSetups_PutACraftInOrbitAndAKittenOutside()
    {
        using var game = new Game().Start();
        Assert.StartsWith("'f9' asked for round Moon", (string)game.Debris("""{"test_orbit":{"craft":"fairing","body":"Moon","id":"f9"}}""")["set_up"]!);
        Assert.Equal("Ada asked to go out of 'ship'", (string)game.Debris("""{"test_eva":"ship"}""")["set_up"]!);
        // The set-ups take effect only after the game runs on, hence the wait before reading their
        // results.
        game.Ask("wait 0.1");

        var state = game.Debris("""{"bodies":["Moon"],"crews":true,"roster":["k-ada"]}""");
        Assert.Contains("f9", Sweeps.Ids(state));
        // Ada ends up in her own EVA craft, while Bo stays in `ship`. The roster shows the same
        // vehicle and a mission count of 3.
        Assert.Equal("eva_Ada", (string)state["crews"]!["Ada"]!);
        Assert.Equal("ship", (string)state["crews"]!["Bo"]!);
        Assert.Equal("eva_Ada", (string)state["roster"]!["Ada"]!["vehicle"]!);
        Assert.Equal(3, (int)state["roster"]!["Ada"]!["missions"]!);
    }
}
