// Stand-in for the game (KSA): only the members that DebrisSweep calls, and a world that the StarMap stand-in fills
// from a JSON file and steps frame by frame. No physics: a craft stays where its orbit was set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Brutal.ImGuiApi;
using Brutal.Numerics;

namespace KSA;

public static class Constants
{
    // The folder named by KSA_DOCUMENTS when set, else one under the home folder.
    public static readonly string DocumentsFolderPath = Environment.GetEnvironmentVariable("KSA_DOCUMENTS") is { Length: > 0 } d ? d
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "KSA");
}

public abstract class Astronomical(string id, Astronomical? parent)
{
    public string Id { get; } = id;
    public Astronomical? Parent { get; } = parent;
    // In the world's frame, metres.
    public abstract double3 Position { get; }
}

public sealed class Celestial(string id, Astronomical? parent, double mass, double3 position) : Astronomical(id, parent)
{
    public double Mass { get; } = mass;
    public override double3 Position { get; } = position;
    // Named points relative to the body's centre, metres.
    public readonly Dictionary<string, double3> Sites = new(StringComparer.Ordinal);
}

public sealed class CelestialSystem
{
    public Astronomical[] All = [];
}

public readonly record struct SimStep(double NextTime);

public static class Universe
{
    public static CelestialSystem? CurrentSystem;
    public static readonly KittenRoster KittenRoster = new();
    public static double Time;
    public static SimStep GetNextSimStep() => new(Time + 1 / 30.0);
}

public readonly record struct KeyHash(string? Text)
{
    public static readonly KeyHash Zero = default;
}

public sealed class KittenRosterEntry
{
    public KeyHash Hash;
    public string Name = "";
    public string? AssignedVehicleId;
    public bool Kia, Retired;
    public int MissionCount;
}

public sealed class KittenRoster
{
    public readonly List<KittenRosterEntry> Entries = [];
    public KittenRosterEntry? Find(KeyHash hash) => hash == KeyHash.Zero ? null : Entries.FirstOrDefault(e => e.Hash == hash);
    public KittenRosterEntry? Find(string hash) => Find(new KeyHash(hash));
}

// A craft's part tree, as one part: its command modules, its other modules and its seats.
public sealed class Part
{
    public int CommandModules, Seats;
    public readonly List<object> Modules = [];
}

public sealed class EngineController { }
public sealed class DockingPort { }
public sealed class EVADoor { }

public sealed record Controls(int NumModules);

public sealed class ModuleList(List<object> modules)
{
    public T[] Get<T>() => modules.OfType<T>().ToArray();
}

public sealed class PartTree(Part root)
{
    public Controls Controls { get; } = new(root.CommandModules);
    public ModuleList Modules { get; } = new(root.Modules);
}

public sealed class IVASeat
{
    public KeyHash AssignedKittenHash;
}

public enum EvaCheck { OK, NotInSeat, VehicleGone }

// Where a craft is relative to its parent body.
public sealed class Orbit(double3 position)
{
    public double3 Position { get; } = position;
    public static Orbit CreateFromStateCci(Astronomical parent, double time, double3 position, double3 velocity, byte4 colour) => new(position);
}

public class Vehicle(string id, Astronomical parent, Orbit orbit, Part root) : Astronomical(id, parent)
{
    public Orbit Orbit { get; } = orbit;
    public PartTree Parts { get; } = new(root);
    public IVASeat[] Crew { get; } = Enumerable.Range(0, root.Seats).Select(_ => new IVASeat()).ToArray();
    public bool IsDisposed { get; private set; }
    public override double3 Position => Parent!.Position + Orbit.Position;

    public EvaCheck CheckEva(KittenRosterEntry entry, IVASeat seat) =>
        IsDisposed ? EvaCheck.VehicleGone : seat.AssignedKittenHash != entry.Hash ? EvaCheck.NotInSeat : EvaCheck.OK;

    // Disposed at once and gone from All at the next frame; kittens aboard are killed and left without a vehicle.
    public void Destroy()
    {
        IsDisposed = true;
        foreach (var seat in Crew)
            if (Universe.KittenRoster.Find(seat.AssignedKittenHash) is { } kitten) { kitten.Kia = true; kitten.AssignedVehicleId = null; }
    }
}

// A kitten outside, with one seat: its own.
public sealed class KittenEva(string id, Astronomical parent, Orbit orbit) : Vehicle(id, parent, orbit, new Part { Seats = 1 });

public sealed record LoadedVehicle(Part? Root);

public sealed class VehicleSave(string id, Part root)
{
    public string Id { get; } = id;
    public LoadedVehicle? Load(Viewport viewport) => new(root);
}

// The craft library.
public static class VehicleSaves
{
    public static readonly List<VehicleSave> Library = [];
    // The library is what the world file gave: nothing on disk to read again.
    public static void Refresh() { }
    public static ReadOnlySpan<VehicleSave> AsSpan() => CollectionsMarshal.AsSpan(Library);
}

public sealed class CreateVehicleData
{
    public CelestialSystem System = null!;
    public Astronomical Parent = null!;
    public string Id = "";
    public doubleQuat Body2Cce;
    public double3 BodyRates;
    public Orbit Orbit = null!;
    public Part Root = null!;
}

// Worked off by the game at its next frame.
public static class CreateVehicleBuffer
{
    public static readonly Queue<CreateVehicleData> Queue = new();
    public static void Add(CreateVehicleData data) => Queue.Enqueue(data);
}

public sealed class EvaSpawnData
{
    public EVADoor Door = null!;
    public Vehicle Vehicle = null!;
    public IVASeat Seat = null!;
    public KittenRosterEntry RosterEntry = null!;
    public Camera Camera = null!;
}

// Worked off by the game at its next frame.
public static class EvaSpawnBuffer
{
    public static readonly Queue<EvaSpawnData> Queue = new();
    public static void Add(EvaSpawnData data) => Queue.Enqueue(data);
}

public static class InputEvents
{
    public enum CameraMode { CockpitInternal, Map }
}

// The map view is a plain top view, x right and y up, centred on the flown craft's body; the cockpit view projects nothing.
public sealed class Camera(double metresPerPixel)
{
    public InputEvents.CameraMode Mode = InputEvents.CameraMode.CockpitInternal;

    public bool WorldToScreen(double3 world, out Vector2 point)
    {
        var d = world - (Program.ControlledVehicle?.Parent?.Position ?? double3.Zero);
        point = ImGui.GetIO().DisplaySize / 2 + new Vector2((float)(d.X / metresPerPixel), (float)(-d.Y / metresPerPixel));
        return Mode == InputEvents.CameraMode.Map;
    }
}

public sealed class Viewport(Camera camera)
{
    public Camera GetCamera() => camera;
    public void SetCameraMode(InputEvents.CameraMode mode) => camera.Mode = mode;
}

public static class Program
{
    public static Vehicle? ControlledVehicle;
    // The craft editor: never open here.
    public static object? Editor;
    public static Viewport? MainViewport;
}
