// Stand-in for the game's ImGui (part of its renderer): no window and no font. It keeps each frame's draw-list
// commands, so that the StarMap stand-in can write them out as a picture, and the input that the loader sets.
using System.Collections.Generic;
using System.Numerics;

namespace Brutal.ImGuiApi;

public sealed class ImGuiIO
{
    public Vector2 DisplaySize = new(1280, 720);
    public Vector2 MousePos;
    public readonly bool[] MouseDown = new bool[5];
}

// Kind is fill, rect, line or text; A and B are the corners or ends, Size the thickness or font size.
public readonly record struct DrawCommand(string Kind, Vector2 A, Vector2 B, uint Colour, float Size, string? Text);

public sealed class ImDrawList
{
    public readonly List<DrawCommand> Commands = [];
    public void AddRectFilled(Vector2 min, Vector2 max, uint col) => Commands.Add(new("fill", min, max, col, 0, null));
    public void AddRect(Vector2 min, Vector2 max, uint col, float thickness) => Commands.Add(new("rect", min, max, col, thickness, null));
    public void AddLine(Vector2 a, Vector2 b, uint col, float thickness) => Commands.Add(new("line", a, b, col, thickness, null));
    public void AddText(float size, Vector2 pos, uint col, string text) => Commands.Add(new("text", pos, pos, col, size, text));
}

public static class ImGui
{
    private static readonly ImGuiIO IO = new();
    private static readonly ImDrawList Foreground = new();

    public static ImGuiIO GetIO() => IO;
    public static ImDrawList GetForegroundDrawList() => Foreground;
    public static float GetFontSize() => 13;
    // Every character advances the same 7 pixels at the font size.
    public static Vector2 CalcTextSize(string text) => new(text.Length * 7, 13);
    // Starts a frame: the last frame's drawing is dropped.
    public static void NewFrame() => Foreground.Commands.Clear();
}
