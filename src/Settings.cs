/*
 * Holds the panel's and the AUTO tab's settings in static fields whose initial values are the
 * defaults, and reads and writes them as key = value lines. Load overrides only the keys it finds,
 * keeps the defaults for missing ones, ignores unknown keys and clamps numbers; it also fills
 * Auto's schedule fields. Save rewrites the whole file from the current values. Both parse and
 * format with the invariant culture, so the file reads the same in any locale, and both log and
 * swallow any exception.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DebrisSweep;

// Where the panel is (a share of the view, for each axis), whether it is open, how big it is, how dark its black is, and the AUTO tab's schedule.
internal static class Settings
{
    private static readonly string FilePath = Path.Combine(Log.UserDir, "DebrisSweep", "settings.txt");

    public static int State = 2;  // 0 open, 1 minimized, 2 closed
    public static bool Open { get => State == 0; set => State = value ? 0 : 2; }  // Open, for what already set it
    public static bool Expanded = true;
    public static float Scale = 1f;
    public static float Backing = 0.62f;
    public static float X = 0.74f, Y = 0.32f;
    public static int Tab;  // 0 manual, 1 auto

    public static void Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                // Splitting at the first '=' only keeps any later '=' inside the value; lines with
                // no '=', such as the file's own comment lines, are skipped.
                var kv = line.Split('=', 2);
                if (kv.Length != 2) continue;
                var key = kv[0].Trim();
                var value = kv[1].Trim();
                switch (key)
                {
                    // Both open and panel set State, so whichever of the two lines comes later in
                    // the file wins; Save writes only panel.
                    case "open": Open = value == "true"; break;
                    // Any value other than open or minimized gives closed.
                    case "panel": State = value == "open" ? 0 : value == "minimized" ? 1 : 2; break;
                    case "expanded": Expanded = value == "true"; break;
                    case "scale":
                        // An unparsable number leaves the current value; an out-of-range one is
                        // clamped, e.g. scale = 3 loads as 2.2.
                        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var sc)) Scale = Math.Clamp(sc, 0.6f, 2.2f);
                        break;
                    case "backing":
                        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var bk)) Backing = Math.Clamp(bk, 0f, 1f);
                        break;
                    case "x":
                        // Positions are shares of the view from 0 to 0.98, so x = 1.5 loads as
                        // 0.98.
                        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var fx)) X = Math.Clamp(fx, 0f, 0.98f);
                        break;
                    case "y":
                        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var fy)) Y = Math.Clamp(fy, 0f, 0.98f);
                        break;
                    case "tab":
                        Tab = value == "auto" ? 1 : 0;
                        break;
                    case "auto":
                        Auto.On = value == "true";
                        break;
                    case "auto_every_s":
                        // The saved seconds are snapped to the closest entry of Auto.Steps rather
                        // than kept as written.
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var every)) Auto.StepIx = NearestStep(every);
                        break;
                    case "auto_bodies":
                        // The list is cleared first so the file's list replaces what is already
                        // there instead of adding to it.
                        Auto.Bodies.Clear();
                        // Empty items and spaces are dropped: "a, ,b" gives a and b.
                        foreach (var b in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) Auto.Bodies.Add(b);
                        break;
                    case "auto_no_command": Auto.NoCommand = value == "true"; break;
                    case "auto_no_engine": Auto.NoEngine = value == "true"; break;
                    case "auto_no_docking": Auto.NoDocking = value == "true"; break;
                    case "auto_any": Auto.AnyOf = value == "true"; break;
                    case "auto_all": Auto.AllBodies = value == "true"; break;
                }
            }
        }
        catch (Exception e) { Log.Error("settings: " + e.Message); }
    }

    public static int NearestStep(double seconds)
    {
        int best = 0;
        // Scans every step for the smallest distance; the strict < keeps the earlier step on a
        // tie, and 0 is returned when Steps has a single entry.
        for (int i = 1; i < Auto.Steps.Length; i++) if (Math.Abs(Auto.Steps[i] - seconds) < Math.Abs(Auto.Steps[best] - seconds)) best = i;
        return best;
    }

    /// <summary>
    /// Auto's interval is written as whole seconds and the bodies are sorted in ordinal order, so
    /// the same settings always give the same file; Load turns the seconds back into the nearest
    /// step.
    /// </summary>
    public static void Save()
    {
        try
        {
            // Creates the DebrisSweep folder under the user directory when it is missing, so the
            // first save works.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var panel = State == 0 ? "open" : State == 1 ? "minimized" : "closed";
            // The whole file is rewritten, so hand edits and unknown keys are lost on each save.
            File.WriteAllLines(FilePath, new[]
            {
                "# DebrisSweep: where its panel is (a share of the view), whether it is open, minimized or closed, whether it shows",
                "# every row or one line, its size (0.6 to 2.2) and how dark its black is (0 to 1). Delete this file to start again.",
                "panel = " + panel,
                "expanded = " + (Expanded ? "true" : "false"),
                string.Create(CultureInfo.InvariantCulture, $"scale = {Scale:0.##}"),
                string.Create(CultureInfo.InvariantCulture, $"backing = {Backing:0.##}"),
                string.Create(CultureInfo.InvariantCulture, $"x = {X:0.####}"),
                string.Create(CultureInfo.InvariantCulture, $"y = {Y:0.####}"),
                "tab = " + (Tab == 1 ? "auto" : "manual"),
                "# auto: the AUTO tab. Every auto_every_s real seconds it removes the craft on auto_bodies (ids, comma separated; every body with auto_all) that",
                "# lack what the auto_no_* switches say (all of them, or any one with auto_any). Never the craft flown or one with a crew.",
                "auto = " + (Auto.On ? "true" : "false"),
                string.Create(CultureInfo.InvariantCulture, $"auto_every_s = {Auto.Interval:0}"),
                "auto_all = " + (Auto.AllBodies ? "true" : "false"),
                "auto_bodies = " + string.Join(", ", Auto.Bodies.OrderBy(b => b, StringComparer.Ordinal)),
                "auto_no_command = " + (Auto.NoCommand ? "true" : "false"),
                "auto_no_engine = " + (Auto.NoEngine ? "true" : "false"),
                "auto_no_docking = " + (Auto.NoDocking ? "true" : "false"),
                "auto_any = " + (Auto.AnyOf ? "true" : "false"),
            });
        }
        catch (Exception e) { Log.Error("settings: " + e.Message); }
    }
}
