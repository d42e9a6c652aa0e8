/*
 * Starts the mod once every mod is loaded: it loads saved settings, scans the logs folder for
 * another mod's test scenario, and tries to join SpatialHud's menu. On each frame after the GUI it
 * retries the KsaBridge and menu links. Then, unless the mod is hidden for a test, no system is
 * loaded or the editor is up, it runs the AUTO timer, runs the sweep while the panel is open, and
 * draws the panel.
 */
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using KSA;
using StarMap.API;

namespace DebrisSweep;

// The mod's entry point StarMap finds. Once all mods are loaded it reads its settings; then for every frame it draws the panel
// and does any clearing a click asked for.
[StarMapMod]
public sealed class DebrisSweepMod
{
    private readonly Panel _panel = new();

    // Another mod's test leaves a *_scenario.txt in the logs folder at launch; DebrisSweep stays hidden for that launch
    // so it does not get in the test's way.
    private bool _suppressed;

    [StarMapAllModsLoaded]
    public void OnAllModsLoaded()
    {
        Log.Info($"DebrisSweep {typeof(DebrisSweepMod).Assembly.GetName().Version} loaded");
        Settings.Load();
        LookForOtherTests();
        MenuLink.Try();
    }

    private void LookForOtherTests()
    {
        try
        {
            var dir = Path.Combine(Log.UserDir, "logs");
            if (!Directory.Exists(dir)) return;
            foreach (var path in Directory.GetFiles(dir, "*_scenario.txt"))
            {
                // Blank lines are dropped first, so an empty or blank-only scenario file fails the
                // spawn-only check below and still hides DebrisSweep.
                var bodies = File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToArray();
                // A test that only spawns craft leaves nothing for this mod to disturb, so it does not count.
                if (bodies.Length > 0 && bodies.All(l => l.Trim().EndsWith(" spawn", StringComparison.OrdinalIgnoreCase))) continue;
                if (!_suppressed) Log.Info("another mod's test is starting (" + Path.GetFileName(path) + "); DebrisSweep stays hidden for this launch");
                _suppressed = true;
            }
        }
        catch (Exception e) { Log.Error("looking for other tests: " + e.Message); }
    }

    // After the window has been built: the one place ImGui work belongs.
    [StarMapAfterGui]
    public void OnAfterGui(double dt)
    {
        try
        {
            // At most three frames try KsaBridge: a success jumps the counter to 3, and each
            // failure adds one.
            if (_bridgeLooks < 3 && Bridge.TryRegister(_panel)) _bridgeLooks = 3;
            else if (_bridgeLooks < 3) _bridgeLooks++;
            MenuLink.Try();
            MenuLink.Sync();
            // The menu link runs before this check, so SpatialHud's menu entry exists even on a
            // launch where DebrisSweep is hidden.
            if (_suppressed || Universe.CurrentSystem == null || Program.Editor != null) return;
            Auto.Tick(dt);
            if (Settings.Open) Sweep.Tick(dt);
            _panel.Draw(dt);
        }
        catch (Exception e) { Log.ErrorOnce("frame", e); }
    }

    private int _bridgeLooks;
}
