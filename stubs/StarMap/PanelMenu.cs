// Stand-in for the SpatialHud mod's panel menu: the entries that other mods register, and its Active and BarOutline flags.
using System;
using System.Collections.Generic;

namespace SpatialHud;

public static class PanelMenu
{
    public static readonly List<(string Id, string Label, Func<int> Get, Action<int> Set)> Entries = [];
    public static bool Active { get; set; } = true;
    public static bool BarOutline { get; set; }

    public static void Register(string id, string label, string icon, Func<int> get, Action<int> set, Func<int> order) => Entries.Add((id, label, get, set));
}
