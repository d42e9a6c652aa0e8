// Stand-in for the StarMap mod loader and the game's frame loop. It fills the KSA stand-in's world from a JSON file,
// loads DebrisSweep.dll from beside itself, creates each [StarMapMod] class and calls its hooks, then reads commands
// from standard input, one a line, and prints one line for each.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.Json.Nodes;
using Brutal.ImGuiApi;
using Brutal.Numerics;
using KSA;
using SpatialHud;
using StarMap.API;

namespace StarMap;

public static class Loader
{
    /// <summary>
    /// Every frame here is a fixed thirtieth of a second that only a wait command advances, unlike
    /// the running game, whose frames come one after another on their own; for example, wait 1 runs
    /// 30 frames.
    /// </summary>
    private const double Dt = 1 / 30.0;
    private static readonly List<(object Mod, MethodInfo Hook)> AfterGui = [];

    public static void Main(string[] args)
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        int w = Array.IndexOf(args, "--world");
        LoadWorld(w >= 0 && w + 1 < args.Length ? args[w + 1] : Path.Combine(AppContext.BaseDirectory, "world.json"));
        Console.WriteLine("documents: " + Constants.DocumentsFolderPath);

        // The KsaBridge mod first, then DebrisSweep.
        Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "KsaBridge.dll"));
        var mods = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DebrisSweep.dll")).GetTypes()
            .Where(t => t.GetCustomAttribute<StarMapModAttribute>() != null).Select(Activator.CreateInstance).ToList();
        foreach (var mod in mods)
        {
            foreach (var m in mod!.GetType().GetMethods())
            {
                if (m.GetCustomAttribute<StarMapAllModsLoadedAttribute>() != null) m.Invoke(mod, null);
                if (m.GetCustomAttribute<StarMapAfterGuiAttribute>() != null) AfterGui.Add((mod, m));
            }
        }
        Frame();

        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            if (parts[0] == "quit") break;
            try { Console.WriteLine(Command(parts[0], parts.Length > 1 ? parts[1] : "")); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
        }
    }

    private static string Command(string verb, string rest)
    {
        var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var io = ImGui.GetIO();
        switch (verb)
        {
            case "wait":
                for (int i = (int)Math.Round(double.Parse(rest) / Dt); i > 0; i--) Frame();
                return $"time {Universe.Time:0.##} s";
            case "mouse":
                io.MousePos = new(float.Parse(args[0]), float.Parse(args[1]));
                io.MouseDown[0] = args[2] == "1";
                return $"mouse at {io.MousePos.X} {io.MousePos.Y}, {(io.MouseDown[0] ? "down" : "up")}";
            case "menu" when args.Length == 0:
                return PanelMenu.Entries.Count == 0 ? "no entries" : string.Join("; ", PanelMenu.Entries.Select(e => $"{e.Id} ({e.Label}) {e.Get()}"));
            case "menu":
                var entry = PanelMenu.Entries.First(e => e.Id == args[0]);
                entry.Set(int.Parse(args[1]));
                return $"{entry.Id} ({entry.Label}) {entry.Get()}";
            case "hud" when args.Length == 2 && args[0] == "active":
                PanelMenu.Active = args[1] == "on";
                return "active " + args[1];
            case "hud" when args.Length == 2 && args[0] == "outline":
                PanelMenu.BarOutline = args[1] == "on";
                return "outline " + args[1];
            case "shot":
                File.WriteAllText(rest, Svg());
                return "wrote " + rest;
            default:
                return KsaBridge.Bridge.Call(verb, rest.Length > 0 ? JsonNode.Parse(rest)!.AsObject() : new JsonObject()).ToJsonString();
        }
    }

    // One frame of the game: its queues are worked off, disposed craft dropped, then each mod's GUI hook runs.
    private static void Frame()
    {
        var sys = Universe.CurrentSystem!;
        var all = sys.All.Where(a => a is not Vehicle { IsDisposed: true }).ToList();
        while (CreateVehicleBuffer.Queue.TryDequeue(out var c)) all.Add(new Vehicle(c.Id, c.Parent, c.Orbit, c.Root));
        while (EvaSpawnBuffer.Queue.TryDequeue(out var e))
        {
            // The kitten goes out beside the craft, into a vehicle of its own.
            var eva = new KittenEva("eva_" + e.RosterEntry.Name, e.Vehicle.Parent!, new Orbit(e.Vehicle.Orbit.Position + new double3(2, 0, 0)));
            eva.Crew[0].AssignedKittenHash = e.Seat.AssignedKittenHash;
            e.Seat.AssignedKittenHash = KeyHash.Zero;
            e.RosterEntry.AssignedVehicleId = eva.Id;
            all.Add(eva);
        }
        sys.All = all.ToArray();
        Universe.Time += Dt;
        ImGui.NewFrame();
        foreach (var (mod, hook) in AfterGui) hook.Invoke(mod, new object[] { Dt });
    }

    private static double3 Vec(JsonNode? n) => n is JsonArray a ? new((double)a[0]!, (double)a[1]!, (double)a[2]!) : double3.Zero;

    private static void LoadWorld(string path)
    {
        var world = JsonNode.Parse(File.ReadAllText(path))!;
        var screen = world["screen"]!.AsArray();
        ImGui.GetIO().DisplaySize = new((float)screen[0]!, (float)screen[1]!);
        var all = new List<Astronomical>();
        foreach (var b in world["bodies"]!.AsArray())
        {
            var body = new Celestial((string)b!["id"]!, all.FirstOrDefault(a => a.Id == (string?)b["parent"]), (double)b["mass"]!, Vec(b["position"]));
            foreach (var (key, site) in b["sites"]?.AsObject() ?? []) body.Sites[key] = Vec(site);
            all.Add(body);
        }
        foreach (var c in world["craft"]!.AsArray())
        {
            var root = new Part { CommandModules = (int?)c!["command"] ?? 0, Seats = (int?)c["seats"] ?? 0 };
            for (int i = (int?)c["engines"] ?? 0; i > 0; i--) root.Modules.Add(new EngineController());
            for (int i = (int?)c["docking"] ?? 0; i > 0; i--) root.Modules.Add(new DockingPort());
            for (int i = (int?)c["doors"] ?? 0; i > 0; i--) root.Modules.Add(new EVADoor());
            VehicleSaves.Library.Add(new VehicleSave((string)c["id"]!, root));
        }
        foreach (var k in world["roster"]?.AsArray() ?? [])
        {
            Universe.KittenRoster.Entries.Add(new KittenRosterEntry
            {
                Hash = new KeyHash((string)k!["hash"]!), Name = (string)k["name"]!, MissionCount = (int?)k["missions"] ?? 0,
                Retired = (bool?)k["retired"] ?? false, Kia = (bool?)k["killed"] ?? false,
            });
        }
        Program.MainViewport = new Viewport(new Camera((double)world["map_m_per_px"]!));
        foreach (var v in world["vehicles"]!.AsArray())
        {
            var save = VehicleSaves.Library.Find(s => s.Id == (string)v!["craft"]!) ?? throw new InvalidDataException("no craft " + v!["craft"]);
            var body = all.Find(a => a.Id == (string)v["body"]!) ?? throw new InvalidDataException("no body " + v["body"]);
            var vehicle = new Vehicle((string)v["id"]!, body, new Orbit(Vec(v["position"])), save.Load(Program.MainViewport)!.Root!);
            int seat = 0;
            foreach (var name in v["crew"]?.AsArray() ?? [])
            {
                var kitten = Universe.KittenRoster.Entries.Find(e => e.Name == (string)name!) ?? throw new InvalidDataException("no kitten " + name);
                vehicle.Crew[seat++].AssignedKittenHash = kitten.Hash;
                kitten.AssignedVehicleId = vehicle.Id;
            }
            all.Add(vehicle);
        }
        Universe.CurrentSystem = new CelestialSystem { All = all.ToArray() };
        Program.ControlledVehicle = all.OfType<Vehicle>().FirstOrDefault(v => v.Id == (string?)world["flown"]);
    }

    // The last frame's drawing as an SVG picture; in the map view each craft is marked where the camera puts it.
    private static string Svg()
    {
        var size = ImGui.GetIO().DisplaySize;
        var svg = new StringBuilder($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{size.X}\" height=\"{size.Y}\" font-family=\"monospace\">"
                                    + "<rect width=\"100%\" height=\"100%\" fill=\"#1c2633\"/>");
        foreach (var v in Universe.CurrentSystem!.All.OfType<Vehicle>())
        {
            if (Program.MainViewport!.GetCamera().WorldToScreen(v.Position, out var p))
                svg.Append($"<circle cx=\"{p.X}\" cy=\"{p.Y}\" r=\"3\" fill=\"#8a9\"/><text x=\"{p.X + 5}\" y=\"{p.Y - 4}\" font-size=\"10\" fill=\"#8a9\">{SecurityElement.Escape(v.Id)}</text>");
        }
        foreach (var c in ImGui.GetForegroundDrawList().Commands)
        {
            string colour = $"#{c.Colour & 0xFF:x2}{c.Colour >> 8 & 0xFF:x2}{c.Colour >> 16 & 0xFF:x2}\" fill-opacity=\"{(c.Colour >> 24) / 255.0:0.##}\" stroke-opacity=\"{(c.Colour >> 24) / 255.0:0.##}";
            svg.Append(c.Kind switch
            {
                "fill" => $"<rect x=\"{c.A.X}\" y=\"{c.A.Y}\" width=\"{c.B.X - c.A.X}\" height=\"{c.B.Y - c.A.Y}\" fill=\"{colour}\"/>",
                "rect" => $"<rect x=\"{c.A.X}\" y=\"{c.A.Y}\" width=\"{c.B.X - c.A.X}\" height=\"{c.B.Y - c.A.Y}\" fill=\"none\" stroke-width=\"{c.Size}\" stroke=\"{colour}\"/>",
                "line" => $"<line x1=\"{c.A.X}\" y1=\"{c.A.Y}\" x2=\"{c.B.X}\" y2=\"{c.B.Y}\" stroke-width=\"{c.Size}\" stroke=\"{colour}\"/>",
                _ => $"<text x=\"{c.A.X}\" y=\"{c.A.Y + c.Size * 0.8}\" font-size=\"{c.Size}\" fill=\"{colour}\">{SecurityElement.Escape(c.Text)}</text>",
            });
        }
        return svg.Append("</svg>").ToString();
    }
}
