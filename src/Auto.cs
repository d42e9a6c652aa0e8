/*
 * Periodically deletes vehicles on the selected bodies that have no crew, are not the controlled
 * craft and lack the ticked capabilities. Tick adds up clamped frame time and calls Run once the
 * chosen interval has passed, and Run can also be called directly. Run first collects candidates,
 * then destroys them through Sweep, logs and refreshes when anything went, and records the count
 * and its age through Done. The settings, countdown and last-run figures are shared static fields,
 * and State reports them as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using KSA;

namespace DebrisSweep;

/// <summary>
/// Periodic cleanup while the app is open - a stand-in for the real rule "a satellite with no
/// command, no engine and no docking port can never re-enter orbit, so it is treated as debris".
///
/// Two guards:
///   - An assigned live kitten is sacred. A vehicle with any crewed seat is skipped, even when the
///     player has switched away from it.
///   - A body can be chosen so only that body is tidied.
/// </summary>
internal static class Auto
{
    /// <summary>
    /// Interval choices in seconds, indexed by StepIx.
    /// </summary>
    public static readonly double[] Steps = { 10, 30, 60, 120, 300, 600, 900, 1800, 3600 };
    public static int StepIx = 4; // 5 minutes - gentle, since nothing leaving orbit is time-critical
    public static bool On;
    public static bool AllBodies;
    public static readonly HashSet<string> Bodies = new(StringComparer.Ordinal);
    public static bool NoCommand = true;
    public static bool NoEngine;
    public static bool NoDocking;
    public static bool AnyOf;

    /// <summary>Seconds since the last completed interval - the countdown behind "next run in".</summary>
    private static double _since;

    /// <summary>What a cycle removed, and how long ago - so the header can say the box did something.</summary>
    public static int LastCount;
    /// <summary>
    /// NaN means no cycle has run yet, so Tick leaves it unaged and State reports null.
    /// </summary>
    public static double LastAgo = double.NaN;

    /// <summary>
    /// The index is clamped, so a StepIx of 4 gives 300 s while 12 falls back to the last entry,
    /// 3600 s.
    /// </summary>
    public static double Interval { get => Steps[Math.Clamp(StepIx, 0, Steps.Length - 1)]; }
    public static bool HasBody { get => AllBodies || Bodies.Count > 0; }
    public static double NextIn { get => Math.Max(0, Interval - _since); }

    /// <summary>
    /// For example, 30 gives "30 s" and 300 gives "5 min".
    /// </summary>
    public static string IntervalText(double s) => s < 60 ? $"{s:0} s" : $"{s / 60:0} min";

    /// <summary>Called every frame independent of the panel, so it keeps running window-closed.</summary>
    public static void Tick(double dt)
    {
        dt = Math.Clamp(dt, 0, 0.25); // after a load stall this would count as ten of them

        // Always age the "last run" line: the box stays visible after the panel closes, which is
        // exactly when nobody can see whether the automation did anything.
        if (double.IsFinite(LastAgo))
        {
            LastAgo += dt;
        }

        if (!On)
        {
            // Being off keeps the countdown at zero, so switching on waits a full interval.
            _since = 0;
            return;
        }
        _since += dt;
        if (_since < Interval)
        {
            return;
        }
        // Any time past the interval is dropped rather than carried into the next cycle.
        _since = 0;
        Run();
    }

    /// <summary>
    /// Re-arm the counter on a settings change, so tightening the interval means "a minute from
    /// now", not "whatever was left of the old one".
    /// </summary>
    public static void Restart() => _since = 0;

    /// <summary>Run one cycle now. Returns how many were removed.</summary>
    public static int Run()
    {
        CelestialSystem sys = Universe.CurrentSystem;
        if (sys is null || !HasBody)
        {
            // Done still stamps LastAgo to zero, so a cycle skipped here still shows as a run that
            // removed nothing.
            return Done(0);
        }
        // The count of ticked capabilities is what the all-must-match rule compares against.
        int criteria = (NoCommand ? 1 : 0) + (NoEngine ? 1 : 0) + (NoDocking ? 1 : 0);
        if (criteria == 0)
        {
            return Done(0);
        }

        Sweep.Prune();
        Vehicle controlled = Program.ControlledVehicle;
        List<string> removed = [];
        // Destruction waits for a second loop, so the walk over sys.All finishes before any
        // vehicle is destroyed.
        List<Vehicle> doomed = [];
        foreach (Astronomical a in sys.All.AsSpan())
        {
            if (a is not Vehicle v || v.IsDisposed || v is KittenEva || v == controlled)
            {
                continue;
            }
            // A vehicle whose parent is not an Astronomical has no body id and is skipped.
            string body = (v.Parent as Astronomical)?.Id;
            if (body is null)
            {
                continue;
            }
            if (!AllBodies && !Bodies.Contains(body))
            {
                continue;
            }

            try
            {
                // Manned craft and drifting kittens are never "debris", whatever the capabilities say.
                bool manned = false;
                // One seat with an assigned kitten is enough to spare the craft.
                foreach (IVASeat c in v.Crew)
                {
                    if (c.AssignedKittenHash != KeyHash.Zero)
                    {
                        manned = true;
                        break;
                    }
                }
                if (manned)
                {
                    continue;
                }

                bool command = v.Parts.Controls.NumModules > 0;
                bool engine = v.Parts.Modules.Get<EngineController>().Length > 0;
                bool dock = v.Parts.Modules.Get<DockingPort>().Length > 0;
                // With all three ticked (criteria 3) and a craft that has only an engine, match is
                // 2, so the all rule keeps it and the any rule removes it.
                int match = (NoCommand && !command ? 1 : 0) + (NoEngine && !engine ? 1 : 0)
                            + (NoDocking && !dock ? 1 : 0);
                // "lacking" - of the ticked capabilities, how many are absent - has to be compared
                // against the number ticked, otherwise lacking one of three qualifies under the
                // default all-must-match rule.
                if (AnyOf ? match > 0 : match == criteria)
                {
                    doomed.Add(v);
                }
            }
            catch (Exception e)
            {
                // A failure while reading one vehicle is logged once per id and skips only that
                // vehicle.
                Log.ErrorOnce("auto read " + v.Id, e);
            }
        }

        foreach (Vehicle v in doomed)
        {
            // Only vehicles Sweep reports as destroyed are counted and logged.
            if (Sweep.Destroy(v))
            {
                removed.Add(v.Id);
            }
        }

        if (removed.Count > 0)
        {
            Log.Info($"auto: removed {removed.Count} craft on {(AllBodies ? "all bodies" : string.Join(", ", Bodies.OrderBy(b => b, StringComparer.Ordinal)))}: {string.Join(", ", removed)} "
                     + $"(lacking {(NoCommand ? "command " : "")}{(NoEngine ? "engine " : "")}{(NoDocking ? "docking " : "")}{(AnyOf ? "any" : "all")})");
            // The refresh happens only when at least one craft was removed.
            Sweep.Refresh();
        }
        return Done(removed.Count);
    }

    private static int Done(int n)
    {
        LastCount = n;
        LastAgo = 0;
        return n;
    }

    /// <summary>
    /// Bodies are sorted ordinally for a stable order, and next_s is null while the automation is
    /// off.
    /// </summary>
    public static JsonObject State() => new()
    {
        ["on"] = On,
        ["every_s"] = Interval,
        ["all_bodies"] = AllBodies,
        ["bodies"] = new JsonArray([.. Bodies.OrderBy(b => b, StringComparer.Ordinal)]),
        ["no_command"] = NoCommand,
        ["no_engine"] = NoEngine,
        ["no_docking"] = NoDocking,
        ["any"] = AnyOf,
        ["next_s"] = On ? Math.Round(NextIn, 1) : null,
        ["last_count"] = LastCount,
        ["last_ago_s"] = double.IsFinite(LastAgo) ? Math.Round(LastAgo, 1) : null,
    };
}
