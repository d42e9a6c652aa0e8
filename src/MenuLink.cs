/*
 * Links DebrisSweep into SpatialHud's panel menu through reflection. Try looks for the menu type
 * on each call until it registers, and gives up after 121 failed lookups or on the first
 * exception. Once linked, Sync copies SpatialHud's outline flag every frame. The callbacks handed
 * to the menu read and write Settings.State and save each change.
 */
using System;
using System.Reflection;

namespace DebrisSweep;

// SpatialHud's panel menu, found by reflection so DebrisSweep sits in it when SpatialHud is there.
internal static class MenuLink
{
    private static Func<bool>? _active;
    private static Func<bool>? _outline;
    private static int _tries;

    // SpatialHud's bar-outline setting, so DebrisSweep's button strip looks the same as its own.
    public static void Sync()
    {
        if (_outline == null) return;
        // A getter that throws once is dropped, so it is not called again.
        try { Chrome.Outline = _outline(); } catch { _outline = null; }
    }

    public static bool Active
    {
        // This is false both before the link exists and when the menu's getter throws.
        get { try { return _active?.Invoke() ?? false; } catch { return false; } }
    }

    public static void Try()
    {
        if (_active != null || _tries > 120) return;
        _tries++;
        try
        {
            Type? type = null;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) if ((type = a.GetType("SpatialHud.PanelMenu", false)) != null) break;
            var reg = type?.GetMethod("Register");
            var get = type?.GetProperty("Active")?.GetGetMethod();
            if (reg == null || get == null) return;
            // 0 open 1 minimized 2 closed, the panel's own order.
            reg.Invoke(null, new object[] { "debris", "DEBRIS", "debris", new Func<int>(() => Settings.State), new Action<int>(state =>
            {
                Settings.State = Math.Clamp(state, 0, 2);
                // Opening from the menu refreshes the sweep so the panel's list is current when it
                // appears.
                if (state == 0) Sweep.Refresh();
                Settings.Save();
            }), new Func<int>(() => 0) });
            _active = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), get);
            var outline = type!.GetProperty("BarOutline")?.GetGetMethod();
            if (outline != null) _outline = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), outline);
            Log.Info("in SpatialHud's panel menu");
        }
        catch (Exception e) { Log.ErrorOnce("panel menu", e); _tries = 1000; }
    }
}
