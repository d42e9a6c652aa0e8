// Stand-in for the StarMap loader's API (StarMap.API): the attributes by which the loader finds a mod and its hooks.
using System;

namespace StarMap.API;

[AttributeUsage(AttributeTargets.Class)]
public sealed class StarMapModAttribute : Attribute;

// Called once every mod is loaded.
[AttributeUsage(AttributeTargets.Method)]
public sealed class StarMapAllModsLoadedAttribute : Attribute;

// Called each frame after the game's GUI is built, with the frame's seconds.
[AttributeUsage(AttributeTargets.Method)]
public sealed class StarMapAfterGuiAttribute : Attribute;
