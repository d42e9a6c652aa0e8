/*
 * Lets an external driver work DebrisSweep through KsaBridge: TryRegister looks the bridge up by
 * assembly name and registers Run under "debris". Run applies each key of a JSON request in a
 * fixed order: panel and sweep filters, lasso points, the AUTO schedule, presses and mouse events,
 * the camera, then test setups. After that it refreshes the sweep, removes if asked, and answers
 * with the sweep's state plus AUTO, tab, crew, roster and panel details. TestOrbit and TestEva set
 * up craft and crews for tests by queuing them with the game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Text.Json.Nodes;
using Brutal.Numerics;
using KSA;
using static KSA.InputEvents;

namespace DebrisSweep;

// Registers with KsaBridge, when it is there, under the name "debris", so a driver can set the same filters and press the same buttons a click does.
// Found by reflection, and tried on the first few frames because mods load in no guaranteed order.
internal static class Bridge
{
    public static bool TryRegister(Panel panel)
    {
        try
        {
            // The assembly is matched by exact name; when it is not loaded, or has no Register
            // with this signature, returning false lets the caller try again next frame.
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "KsaBridge");
            var bridge = asm?.GetType("KsaBridge.Bridge");
            var register = bridge?.GetMethod("Register", new[] { typeof(string), typeof(Func<JsonObject, JsonObject>), typeof(string) });
            if (register == null) return false;
            register.Invoke(null, new object[] { "debris", new Func<JsonObject, JsonObject>(a => Run(panel, a)),
                "DebrisSweep: set the filters (no_command, no_engine, no_docking, any, crewed, area, body, site, radius_m, bodies [ids], all_bodies), open, loop [x,y,..], press <button>, remove; the AUTO tab: tab (manual/auto), auto, auto_every_s, auto_bodies [ids], auto_all, auto_no_command/engine/docking, auto_any, auto_run; answers the state" });
            Log.Info("KsaBridge found: debris registered");
            return true;
        }
        catch (Exception e) { Log.Error("KsaBridge registration failed: " + (e.InnerException ?? e).Message); return true; }
    }

    // Puts a craft from the vehicle library on a circular orbit round a body, by default 2000 km from its centre, for tests.
    private static string TestOrbit(JsonObject a)
    {
        var craftId = a["craft"]?.GetValue<string>() ?? throw new ArgumentException("test_orbit needs craft");
        var bodyId = a["body"]?.GetValue<string>() ?? throw new ArgumentException("test_orbit needs body");
        // Without an id the craft is named craft_body, e.g. craft X on body Y becomes X_Y.
        string id = a["id"]?.GetValue<string>() ?? craftId + "_" + bodyId;
        // A radius_m that is not a JSON number falls back to the default.
        double radius = a["radius_m"] is JsonValue r && r.TryGetValue(out double rm) ? rm : 2_000_000;
        Celestial? body = null;
        var ids = new List<string>();
        // Every body id is gathered so that a wrong body name can be answered with the list of
        // valid ones.
        foreach (var sp in Universe.CurrentSystem.All.AsSpan()) if (sp is Celestial c) { ids.Add(c.Id); if (c.Id == bodyId) body = c; }
        if (body == null) throw new ArgumentException("no body '" + bodyId + "'; there are: " + string.Join(", ", ids));
        VehicleSaves.Refresh();
        VehicleSave? save = null;
        // If several saves share the id, the last one met is used.
        foreach (var vs in VehicleSaves.AsSpan()) if (vs.Id == craftId) save = vs;
        if (save == null) throw new ArgumentException("no craft '" + craftId + "' in the vehicle library");
        var root = (save.Load(Program.MainViewport!) ?? throw new InvalidOperationException("the craft failed to load")).Root;
        // The circular speed at that distance.
        double speed = Math.Sqrt(6.6743e-11 * body.Mass / radius);
        var orbit = Orbit.CreateFromStateCci(body, Universe.GetNextSimStep().NextTime,
            new double3(radius, 0, 0), new double3(0, speed, 0), new byte4(255, 200, 0, 255));
        // The vehicle is only queued here, which is why the answer says it was asked for.
        CreateVehicleBuffer.Add(new CreateVehicleData { System = Universe.CurrentSystem, Parent = body, Id = id, Body2Cce = doubleQuat.Identity, BodyRates = double3.Zero, Orbit = orbit, Root = root! });
        return $"'{id}' asked for round {bodyId} at {radius / 1000.0:F0} km from its centre, {speed:F0} m/s";
    }

    // The first crew member aboard goes out of the vehicle's first door, for tests; says why when the game refuses.
    private static string TestEva(string craftId)
    {
        foreach (var sp in Universe.CurrentSystem.All.AsSpan())
        {
            if (!(sp is Vehicle v) || v.Id != craftId) continue;
            var doors = v.Parts.Modules.Get<EVADoor>();
            if (doors.Length == 0) return "'" + craftId + "' has no door";
            // Seats with no kitten, or with one missing from the roster, are skipped; only the
            // first real crew member is tried, and a refusal is returned rather than moving on to
            // the next.
            foreach (var seat in v.Crew)
            {
                if (seat.AssignedKittenHash == KeyHash.Zero) continue;
                if (Universe.KittenRoster.Find(seat.AssignedKittenHash) is not { } entry) continue;
                var refused = v.CheckEva(entry, seat);
                if (refused != EvaCheck.OK) return $"{entry.Name} cannot go out: {refused}";
                EvaSpawnBuffer.Add(new EvaSpawnData { Door = doors[0], Vehicle = v, Seat = seat, RosterEntry = entry, Camera = Program.MainViewport!.GetCamera() });
                return entry.Name + " asked to go out of '" + craftId + "'";
            }
            return "nobody aboard '" + craftId + "'";
        }
        return "no craft '" + craftId + "'";
    }

    /// <summary>
    /// Returns null when the key is missing or is not a JSON boolean, so a string such as "true"
    /// leaves the setting as it was.
    /// </summary>
    private static bool? Flag(JsonObject a, string key) => a[key] is JsonValue v && v.TryGetValue(out bool b) ? b : null;

    private static JsonObject Run(Panel panel, JsonObject a)
    {
        // Each key is applied as soon as it is read, so if a later value throws, the earlier
        // changes stay.
        if (Flag(a, "open") is bool o) Settings.Open = o;
        if (a["panel"]?.GetValue<string>() is { } ps) Settings.State = ps switch { "open" => 0, "minimized" => 1, "closed" => 2, _ => throw new ArgumentException("panel is open, minimized or closed") };
        if (Flag(a, "expanded") is bool x) Settings.Expanded = x;
        if (Flag(a, "no_command") is bool nc) Sweep.NoCommand = nc;
        if (Flag(a, "no_engine") is bool ne) Sweep.NoEngine = ne;
        if (Flag(a, "no_docking") is bool nd) Sweep.NoDocking = nd;
        if (Flag(a, "any") is bool any) Sweep.AnyOf = any;
        if (Flag(a, "crewed") is bool cr) Sweep.Crewed = cr;
        if (a["area"]?.GetValue<string>() is { } ar) Sweep.Where = ar switch { "body" => Area.Body, "site" => Area.Site, "lasso" => Area.Lasso, _ => throw new ArgumentException("area is body, site or lasso") };
        // body picks one body and clears the site; bodies, read next, replaces that list when both
        // are sent, and site, read after that, is kept.
        if (a["body"]?.GetValue<string>() is { } b) { Sweep.BodyId = b; Sweep.SiteKey = null; Sweep.BodyIds.Clear(); Sweep.BodyIds.Add(b); }
        if (a["bodies"] is JsonArray bids) { Sweep.BodyIds.Clear(); foreach (var node in bids) if (node?.GetValue<string>() is { } id) Sweep.BodyIds.Add(id); }
        if (Flag(a, "all_bodies") is bool ab) Sweep.AllBodies = ab;
        if (a["site"]?.GetValue<string>() is { } s) Sweep.SiteKey = s;
        if (a["radius_m"] is JsonValue rv && rv.TryGetValue(out double m))
        {
            int best = 0;
            // Snaps radius_m to the nearest entry of Sweep.Radii; on a tie the smaller index wins.
            for (int i = 1; i < Sweep.Radii.Length; i++) if (Math.Abs(Sweep.Radii[i] - m) < Math.Abs(Sweep.Radii[best] - m)) best = i;
            Sweep.RadiusIx = best;
        }
        if (a["loop"] is JsonArray pts)
        {
            // Flat [x0, y0, x1, y1, ...].
            var loop = new List<Vector2>();
            // Numbers are paired in order and an odd last one is dropped, e.g. [1, 2, 3] gives one
            // point (1, 2).
            for (int i = 0; i + 1 < pts.Count; i += 2) loop.Add(new Vector2(pts[i]!.GetValue<float>(), pts[i + 1]!.GetValue<float>()));
            panel.LoopRequest = loop;
        }
        // The AUTO tab's schedule: any change to it is saved, and turning it on or changing the interval restarts its timer.
        if (a["tab"]?.GetValue<string>() is { } tab) Settings.Tab = tab == "auto" ? 1 : 0;
        bool autoSet = false;
        if (Flag(a, "auto") is bool auto) { Auto.On = auto; Auto.Restart(); autoSet = true; }
        if (a["auto_every_s"] is JsonValue av && av.TryGetValue(out double every)) { Auto.StepIx = Settings.NearestStep(every); Auto.Restart(); autoSet = true; }
        if (a["auto_bodies"] is JsonArray ab2) { Auto.Bodies.Clear(); foreach (var node in ab2) if (node?.GetValue<string>() is { } id) Auto.Bodies.Add(id); autoSet = true; }
        if (Flag(a, "auto_no_command") is bool ac) { Auto.NoCommand = ac; autoSet = true; }
        if (Flag(a, "auto_no_engine") is bool ae) { Auto.NoEngine = ae; autoSet = true; }
        if (Flag(a, "auto_no_docking") is bool ad) { Auto.NoDocking = ad; autoSet = true; }
        if (Flag(a, "auto_any") is bool aa) { Auto.AnyOf = aa; autoSet = true; }
        if (Flag(a, "auto_all") is bool aal) { Auto.AllBodies = aal; autoSet = true; }
        // The file is saved once, and only if an AUTO key came; a tab change alone is not written.
        if (autoSet) Settings.Save();
        // This runs after the schedule keys, so a request that sets AUTO filters together with
        // auto_run uses the new filters.
        if (Flag(a, "auto_run") is true) Auto.Run();
        if (a["press"]?.GetValue<string>() is { } pr) panel.Press = pr;
        // Mouse events come as triples x, y, down, where down is true when the third value is over
        // 0.5: [100, 200, 1, 100, 200, 0] queues a press and then a release at (100, 200).
        if (a["mouse"] is JsonArray ms)
            for (int i = 0; i + 2 < ms.Count; i += 3) panel.Mouse.Enqueue((new Vector2(ms[i]!.GetValue<float>(), ms[i + 1]!.GetValue<float>()), ms[i + 2]!.GetValue<float>() > 0.5f));
        // The camera: "map" for the map view, anything else for the cockpit.
        if (a["view"]?.GetValue<string>() is { } view) Program.MainViewport?.SetCameraMode(view == "map" ? CameraMode.Map : CameraMode.CockpitInternal);
        string? tested = null;
        // If both test keys are sent both run, and test_eva's message replaces test_orbit's in
        // set_up.
        if (a["test_orbit"] is JsonObject to) tested = TestOrbit(to);
        if (a["test_eva"]?.GetValue<string>() is { } tc) tested = TestEva(tc);
        // Refreshing after every filter change and before Remove makes the removal and the answer
        // reflect this request's settings.
        Sweep.Refresh();
        // -1 marks that no removal was asked for, so removed is left out of the answer.
        int removed = -1;
        if (Flag(a, "remove") is true) removed = Sweep.Remove(0);
        var state = Sweep.State();
        if (removed >= 0) state["removed"] = removed;
        if (tested != null) state["set_up"] = tested;
        state["auto"] = Auto.State();
        state["tab"] = Settings.Tab == 1 ? "auto" : "manual";
        // Maps each aboard kitten's name to its vehicle id; a name met twice keeps the last
        // vehicle.
        if (Flag(a, "crews") == true)
        {
            var people = new JsonObject();
            foreach (var sp in Universe.CurrentSystem.All.AsSpan())
            {
                if (sp is not Vehicle v) continue;
                foreach (var seat in v.Crew)
                {
                    if (seat.AssignedKittenHash == KeyHash.Zero) continue;
                    if (Universe.KittenRoster.Find(seat.AssignedKittenHash) is { } entry) people[entry.Name] = v.Id;
                }
            }
            state["crews"] = people;
        }
        // The roster entries asked for by hash: the craft each is assigned to, whether killed or retired, and how many missions each has flown.
        if (a["roster"] is JsonArray rn)
        {
            var roster = new JsonObject();
            foreach (var node in rn)
            {
                if (node?.GetValue<string>() is not { } hash) continue;
                if (Universe.KittenRoster.Find(hash) is not { } entry) continue;
                roster[entry.Name] = new JsonObject { ["vehicle"] = entry.AssignedVehicleId, ["kia"] = entry.Kia, ["retired"] = entry.Retired, ["missions"] = entry.MissionCount };
            }
            state["roster"] = roster;
        }
        // Panel keys go in last and overwrite any key of the same name; each value is deep-cloned
        // because a JsonNode can belong to only one parent.
        foreach (var (key, value) in panel.State()) state[key] = value?.DeepClone();
        return state;
    }
}
