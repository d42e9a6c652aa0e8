/*
 * The panel's button strip and text, drawn on the game's ImGui draw list. Outline is SpatialHud's
 * bar-outline look, copied by MenuLink each frame: buttons are drawn outlined when it is on and
 * filled when it is off; a switch that is on is drawn in the accent colour.
 */
using System.Numerics;
using Brutal.ImGuiApi;

namespace DebrisSweep;

internal static class Chrome
{
    public static bool Outline;

    public static readonly uint White = Col(235, 235, 235);
    public static readonly uint Dim = Col(150, 150, 150);
    public static readonly uint Accent = Col(90, 200, 255);

    /// <summary>ImGui's packed colour: red in the low byte, alpha in the high one.</summary>
    public static uint Col(int r, int g, int b, int a = 255) => (uint)(r | g << 8 | b << 16 | a << 24);

    public static void Button(ImDrawList dl, Vector2 min, Vector2 max, string label, bool on, float scale)
    {
        if (Outline)
        {
            dl.AddRect(min, max, on ? Accent : Dim, scale);
        }
        else
        {
            dl.AddRectFilled(min, max, on ? Col(30, 105, 150) : Col(60, 60, 66));
        }
        Text(dl, min + new Vector2(5, 3) * scale, label, Outline && on ? Accent : White, scale);
    }

    public static void Text(ImDrawList dl, Vector2 at, string text, uint col, float scale) => dl.AddText(ImGui.GetFontSize() * scale, at, col, text);
}
