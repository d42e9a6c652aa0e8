/*
 * The MANUAL tab's sweep: its filters are shared static fields, and Refresh lists the craft of the
 * current system that lack the ticked capabilities and lie in the chosen area (bodies, round a
 * site, or inside the lasso loop on screen). Remove destroys listed craft through Destroy, which
 * AUTO uses too. State reports the filters and the list as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;
using KSA;

namespace DebrisSweep;

internal enum Area { Body, Site, Lasso }

internal static class Sweep
{
    public static bool NoCommand = true;
    public static bool NoEngine;
    public static bool NoDocking;
    public static bool AnyOf;
    public static bool Crewed;
    public static Area Where = Area.Body;
    public static string? BodyId;
    public static string? SiteKey;
    public static readonly HashSet<string> BodyIds = new(StringComparer.Ordinal);
    public static bool AllBodies;
    /// <summary>Site radius choices in metres, indexed by RadiusIx.</summary>
    public static readonly double[] Radii = { 1_000, 10_000, 100_000, 1_000_000, 10_000_000 };
    public static int RadiusIx = 2;
    /// <summary>The lasso loop, in screen points.</summary>
    public static List<Vector2> Loop = [];
    /// <summary>The listed craft, with their body and what they lack, in list order.</summary>
    public static readonly List<(Vehicle Craft, string Body, string[] Lacks)> Listed = [];

    private static double _since;

    public static void Refresh()
    {
        Listed.Clear();
        CelestialSystem? sys = Universe.CurrentSystem;
        int criteria = (NoCommand ? 1 : 0) + (NoEngine ? 1 : 0) + (NoDocking ? 1 : 0);
        if (sys is null || criteria == 0)
        {
            return;
        }
        Vehicle? controlled = Program.ControlledVehicle;
        foreach (Astronomical a in sys.All.AsSpan())
        {
            if (a is not Vehicle v || v.IsDisposed || v is KittenEva || v == controlled || v.Parent is not Astronomical body)
            {
                continue;
            }
            try
            {
                if (!Crewed && v.Crew.Any(c => c.AssignedKittenHash != KeyHash.Zero))
                {
                    continue;
                }
                string[] lacks = Lacks(v);
                // The same rule as Auto.Run: all of the ticked capabilities lacking, or any one with AnyOf.
                int match = (NoCommand && lacks.Contains("command") ? 1 : 0) + (NoEngine && lacks.Contains("engine") ? 1 : 0)
                            + (NoDocking && lacks.Contains("docking") ? 1 : 0);
                if ((AnyOf ? match > 0 : match == criteria) && InArea(v, body))
                {
                    Listed.Add((v, body.Id, lacks));
                }
            }
            catch (Exception e)
            {
                Log.ErrorOnce("sweep read " + v.Id, e);
            }
        }
    }

    private static string[] Lacks(Vehicle v) => new[]
    {
        v.Parts.Controls.NumModules > 0 ? null : "command",
        v.Parts.Modules.Get<EngineController>().Length > 0 ? null : "engine",
        v.Parts.Modules.Get<DockingPort>().Length > 0 ? null : "docking",
    }.OfType<string>().ToArray();

    private static bool InArea(Vehicle v, Astronomical body) => Where switch
    {
        Area.Body => AllBodies || BodyIds.Contains(body.Id),
        // Sites are relative to the body's centre, as the craft's orbit is.
        Area.Site => body.Id == BodyId && SiteKey != null && body is Celestial c && c.Sites.TryGetValue(SiteKey, out var site)
                     && (v.Orbit.Position - site).Length() <= Radii[RadiusIx],
        _ => Loop.Count >= 3 && Program.MainViewport?.GetCamera().WorldToScreen(v.Position, out var point) == true && InLoop(point),
    };

    // Even-odd rule: a ray to the right crosses the loop's edges an odd number of times from inside.
    private static bool InLoop(Vector2 p)
    {
        bool inside = false;
        for (int i = 0, j = Loop.Count - 1; i < Loop.Count; j = i++)
        {
            if ((Loop[i].Y > p.Y) != (Loop[j].Y > p.Y)
                && p.X < (Loop[j].X - Loop[i].X) * (p.Y - Loop[i].Y) / (Loop[j].Y - Loop[i].Y) + Loop[i].X)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>Destroys the first n listed craft, all of them for 0. Returns how many went.</summary>
    public static int Remove(int n)
    {
        List<string> removed = Listed.Take(n > 0 ? n : Listed.Count).Select(r => r.Craft).Where(Destroy).Select(v => v.Id).ToList();
        if (removed.Count > 0)
        {
            Log.Info($"removed {removed.Count} craft: {string.Join(", ", removed)}");
        }
        Refresh();
        return removed.Count;
    }

    /// <summary>Asks the game to destroy the craft; a failure is logged once per craft.</summary>
    public static bool Destroy(Vehicle v)
    {
        try
        {
            v.Destroy();
            return v.IsDisposed;
        }
        catch (Exception e)
        {
            Log.ErrorOnce("destroy " + v.Id, e);
            return false;
        }
    }

    public static void Prune() => Listed.RemoveAll(r => r.Craft.IsDisposed);

    /// <summary>Called while the panel is open: refreshes about once a second, so the list follows the game.</summary>
    public static void Tick(double dt)
    {
        _since += dt;
        if (_since < 1)
        {
            return;
        }
        _since = 0;
        Refresh();
    }

    public static JsonObject State()
    {
        Celestial? body = Universe.CurrentSystem?.All.OfType<Celestial>().FirstOrDefault(c => c.Id == BodyId);
        return new()
        {
            ["area"] = Where.ToString().ToLowerInvariant(),
            ["body"] = BodyId,
            ["bodies"] = new JsonArray([.. BodyIds.OrderBy(b => b, StringComparer.Ordinal)]),
            ["all_bodies"] = AllBodies,
            ["site"] = SiteKey,
            ["sites"] = new JsonArray([.. (body?.Sites.Keys ?? Enumerable.Empty<string>())]),
            ["radius_m"] = Radii[RadiusIx],
            ["no_command"] = NoCommand,
            ["no_engine"] = NoEngine,
            ["no_docking"] = NoDocking,
            ["any"] = AnyOf,
            ["crewed"] = Crewed,
            ["open"] = Settings.Open,
            ["count"] = Listed.Count,
            ["craft"] = new JsonArray([.. Listed.Select(r => new JsonObject
            {
                ["id"] = r.Craft.Id,
                ["body"] = r.Body,
                ["lacks"] = new JsonArray([.. r.Lacks]),
            })]),
        };
    }
}
