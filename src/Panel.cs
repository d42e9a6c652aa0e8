/*
 * DebrisSweep's panel, drawn each frame on the game's ImGui draw list in screen pixels: the DEBRIS
 * launcher while closed (unless SpatialHud's menu is the way in), the title strip while minimized,
 * and while open the title strip, the MANUAL and AUTO tabs and their buttons. While AUTO is on, a
 * status box is drawn under it whatever its state. Input is read once a frame, from the driver's
 * Mouse queue first, else the game's mouse; Press clicks a visible button by its name, the first
 * word of its label. Every change the panel makes is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;
using Brutal.ImGuiApi;
using KSA;

namespace DebrisSweep;

internal sealed class Panel
{
    /// <summary>A driver's click on the visible button of this name, at the next frame.</summary>
    public string? Press;
    /// <summary>A driver's mouse events, one taken a frame before the game's mouse is read.</summary>
    public readonly Queue<(Vector2 At, bool Down)> Mouse = new();
    /// <summary>A driver's lasso loop, handed on at once so that the refresh in the same request uses it.</summary>
    public List<Vector2> LoopRequest { get => Sweep.Loop; set => Sweep.Loop = value; }

    private readonly JsonObject _buttons = new();
    private ImDrawList _dl = null!;
    private Vector2 _at, _grab;
    private bool _down, _wasDown, _pressed, _used, _dragging, _armed;
    private List<Vector2>? _drawing;
    private string? _missed;
    private float _s, _left, _right, _top, _x, _y, _height;

    private float RowH => 20 * _s;
    private float Gap => 4 * _s;
    private static uint Backing => Chrome.Col(0, 0, 0, (int)(Settings.Backing * 255));

    public void Draw(double dt)
    {
        ImGuiIO io = ImGui.GetIO();
        (_at, _down) = Mouse.Count > 0 ? Mouse.Dequeue() : (io.MousePos, io.MouseDown[0]);
        _pressed = _down && !_wasDown;
        _wasDown = _down;
        _used = false;
        _buttons.Clear();
        _dl = ImGui.GetForegroundDrawList();
        _s = Settings.Scale;
        _left = _x = Settings.X * io.DisplaySize.X;
        _top = _y = Settings.Y * io.DisplaySize.Y;
        _right = _left + 320 * _s;

        bool launcher = Settings.State == 2 && !MenuLink.Active;
        if (Settings.State == 0)
        {
            Open();
        }
        else if (Settings.State == 1)
        {
            TitleStrip("OPEN");
        }
        else if (launcher && Button("DEBRIS", new Vector2(_left, _top), new Vector2(_left + Width("DEBRIS"), _top + RowH)))
        {
            Settings.State = 0;
            Sweep.Refresh();
            Settings.Save();
        }
        // The box stays visible after the panel closes, when nobody can see otherwise whether AUTO did anything.
        if (Auto.On)
        {
            StatusBox(Settings.State != 2 || launcher ? _y + RowH + 2 * Gap : _top);
        }

        if (Settings.State == 0 && Sweep.Where == Area.Lasso)
        {
            List<Vector2> loop = _drawing ?? Sweep.Loop;
            for (int i = 0; i < loop.Count; i++) _dl.AddLine(loop[i], loop[(i + 1) % loop.Count], Chrome.Accent, 2 * _s);
        }
        // The press, drag and release after DRAW, on the view outside the panel, is the lasso loop.
        if (_armed && _pressed && !_used && !Inside(new Vector2(_left, _top), new Vector2(_right, _top + _height)))
        {
            _drawing = [_at];
        }
        else if (_drawing != null && _down)
        {
            if (Vector2.Distance(_drawing[^1], _at) >= 2 * _s) _drawing.Add(_at);
        }
        else if (_drawing != null)
        {
            Sweep.Loop = _drawing;
            _drawing = null;
            _armed = false;
            Sweep.Refresh();
        }

        if (_dragging)
        {
            Settings.X = Math.Clamp((_at.X - _grab.X) / io.DisplaySize.X, 0f, 0.98f);
            Settings.Y = Math.Clamp((_at.Y - _grab.Y) / io.DisplaySize.Y, 0f, 0.98f);
            if (!_down)
            {
                _dragging = false;
                Settings.Save();
            }
        }
        if (Press != null)
        {
            _missed = Press;
            Press = null;
        }
    }

    private void Open()
    {
        // The rows are laid out as they are drawn, so the backing takes the last frame's height.
        _dl.AddRectFilled(new Vector2(_left, _top), new Vector2(_right, _top + _height), Backing);
        TitleStrip("MIN");
        if (Auto.On)
        {
            NewLine();
            Text("AUTO " + Status(), Chrome.Accent);
        }
        NewLine();
        if (Button("MANUAL", Settings.Tab == 0)) { Settings.Tab = 0; Settings.Save(); }
        if (Button("AUTO", Settings.Tab == 1)) { Settings.Tab = 1; Settings.Save(); }
        NewLine();
        if (Settings.Tab == 0) Manual();
        else Automatic();
        _height = _y + RowH + Gap - _top;
    }

    // The title strip, with the listed count; pressing on it away from its buttons drags the panel.
    private void TitleStrip(string open)
    {
        var min = new Vector2(_left, _top);
        var max = new Vector2(_right, _top + RowH);
        _dl.AddRectFilled(min, max, Chrome.Col(25, 45, 60));
        Chrome.Text(_dl, min + new Vector2(5, 3) * _s, $"DEBRIS  {Sweep.Listed.Count} listed", Chrome.White, _s);
        float close = _right - Width("CLOSE");
        if (Button(open, new Vector2(close - Gap - Width(open), _top), new Vector2(close - Gap, max.Y)))
        {
            Settings.State = Settings.State == 0 ? 1 : 0;
            if (Settings.State == 0) Sweep.Refresh();
            Settings.Save();
        }
        if (Button("CLOSE", new Vector2(close, _top), max))
        {
            Settings.State = 2;
            Settings.Save();
        }
        if (_pressed && !_used && Inside(min, max))
        {
            _dragging = true;
            _grab = _at - min;
        }
    }

    private void Manual()
    {
        Lacking(ref Sweep.NoCommand, ref Sweep.NoEngine, ref Sweep.NoDocking, ref Sweep.AnyOf);
        Toggle("CREWED", ref Sweep.Crewed);
        foreach (Area area in Enum.GetValues<Area>())
        {
            if (Button(area.ToString().ToUpperInvariant(), Sweep.Where == area)) { Sweep.Where = area; Changed(); }
        }
        NewLine();
        if (Sweep.Where == Area.Body)
        {
            Bodies(Sweep.BodyIds, ref Sweep.AllBodies);
        }
        else if (Sweep.Where == Area.Site)
        {
            foreach (Celestial c in Celestials())
            {
                if (Button(c.Id.ToUpperInvariant(), Sweep.BodyId == c.Id)) { Sweep.BodyId = c.Id; Sweep.SiteKey = null; Changed(); }
            }
            NewLine();
            foreach (string key in Celestials().FirstOrDefault(c => c.Id == Sweep.BodyId)?.Sites.Keys ?? Enumerable.Empty<string>())
            {
                if (Button(key.ToUpperInvariant(), Sweep.SiteKey == key)) { Sweep.SiteKey = key; Changed(); }
            }
            NewLine();
            if (Button("SMALLER") && Sweep.RadiusIx > 0) { Sweep.RadiusIx--; Changed(); }
            Text($"{Sweep.Radii[Sweep.RadiusIx] / 1000:0} km");
            if (Button("LARGER") && Sweep.RadiusIx < Sweep.Radii.Length - 1) { Sweep.RadiusIx++; Changed(); }
        }
        else
        {
            if (Button("DRAW", _armed)) _armed = !_armed;
            Text(_armed ? "drag a loop on the view" : $"{Sweep.Loop.Count} points", Chrome.Dim);
        }

        if (Sweep.Listed.Count == 0)
        {
            NewLine();
            Text("nothing listed", Chrome.Dim);
        }
        else if (Settings.Expanded)
        {
            foreach (var (craft, body, lacks) in Sweep.Listed)
            {
                NewLine();
                Text($"{craft.Id}  {body}  no {string.Join("/", lacks)}");
            }
        }
        else
        {
            NewLine();
            string line = string.Join(", ", Sweep.Listed.Select(r => r.Craft.Id));
            while (line.Length > 3 && ImGui.CalcTextSize(line).X * _s > _right - _x - Gap) line = line[..^4] + "...";
            Text(line);
        }
        NewLine();
        if (Button(Settings.Expanded ? "LINE" : "ROWS")) { Settings.Expanded = !Settings.Expanded; Settings.Save(); }
        if (Button($"REMOVE {Sweep.Listed.Count}")) Sweep.Remove(0);
    }

    private void Automatic()
    {
        Toggle("ON", ref Auto.On);
        if (Button("SHORTER") && Auto.StepIx > 0) { Auto.StepIx--; Changed(); }
        Text("every " + Auto.IntervalText(Auto.Interval));
        if (Button("LONGER") && Auto.StepIx < Auto.Steps.Length - 1) { Auto.StepIx++; Changed(); }
        NewLine();
        Bodies(Auto.Bodies, ref Auto.AllBodies);
        NewLine();
        Lacking(ref Auto.NoCommand, ref Auto.NoEngine, ref Auto.NoDocking, ref Auto.AnyOf);
        if (Button("RUN NOW")) Auto.Run();
        Text(Status(), Chrome.Dim);
    }

    private static string Status() => (Auto.On ? "next in " + Auto.IntervalText(Auto.NextIn) : "off")
        + (double.IsFinite(Auto.LastAgo) ? $", last {Auto.LastCount} removed {Auto.IntervalText(Auto.LastAgo)} ago" : "");

    private void StatusBox(float y)
    {
        string text = "AUTO " + Status();
        var min = new Vector2(_left, y);
        _dl.AddRectFilled(min, min + new Vector2(Width(text), RowH), Backing);
        Chrome.Text(_dl, min + new Vector2(5, 3) * _s, text, Chrome.Accent, _s);
    }

    private static IEnumerable<Celestial> Celestials() => Universe.CurrentSystem!.All.OfType<Celestial>();

    // One switch a body of the system, then all.
    private void Bodies(HashSet<string> ids, ref bool all)
    {
        foreach (Celestial c in Celestials())
        {
            if (Button(c.Id.ToUpperInvariant(), ids.Contains(c.Id)))
            {
                if (!ids.Remove(c.Id)) ids.Add(c.Id);
                Changed();
            }
        }
        Toggle("ALL", ref all);
    }

    private void Lacking(ref bool command, ref bool engine, ref bool docking, ref bool any)
    {
        Text("lacking", Chrome.Dim);
        Toggle("COMMAND", ref command);
        Toggle("ENGINE", ref engine);
        Toggle("DOCKING", ref docking);
        Toggle("ANY", ref any);
        NewLine();
    }

    private void Toggle(string label, ref bool value)
    {
        if (Button(label, value))
        {
            value = !value;
            Changed();
        }
    }

    // A change on the AUTO tab restarts its timer, as a driver's does.
    private static void Changed()
    {
        if (Settings.Tab == 1) Auto.Restart();
        Sweep.Refresh();
        Settings.Save();
    }

    private float Width(string label) => ImGui.CalcTextSize(label).X * _s + 10 * _s;

    private bool Inside(Vector2 min, Vector2 max) => _at.X >= min.X && _at.X <= max.X && _at.Y >= min.Y && _at.Y <= max.Y;

    private void NewLine()
    {
        _x = _left + Gap;
        _y += RowH + Gap;
    }

    private void Text(string text, uint? col = null)
    {
        float w = ImGui.CalcTextSize(text).X * _s;
        if (_x + w > _right && _x > _left + Gap) NewLine();
        Chrome.Text(_dl, new Vector2(_x, _y + 3 * _s), text, col ?? Chrome.White, _s);
        _x += w + Gap;
    }

    // A button in the row, on the next row when it does not fit.
    private bool Button(string label, bool on = false)
    {
        float w = Width(label);
        if (_x + w > _right && _x > _left + Gap) NewLine();
        var min = new Vector2(_x, _y);
        _x += w + Gap;
        return Button(label, min, min + new Vector2(w, RowH), on);
    }

    private bool Button(string label, Vector2 min, Vector2 max, bool on = false)
    {
        string name = label.Split(' ')[0].ToLowerInvariant();
        _buttons[name] = new JsonArray(MathF.Round(min.X), MathF.Round(min.Y), MathF.Round(max.X), MathF.Round(max.Y));
        Chrome.Button(_dl, min, max, label, on, _s);
        if (Press != name && !(_pressed && !_used && Inside(min, max))) return false;
        if (Press == name)
        {
            Press = null;
            _missed = null;
        }
        _used = true;
        return true;
    }

    public JsonObject State() => new()
    {
        ["panel"] = Settings.State == 0 ? "open" : Settings.State == 1 ? "minimized" : "closed",
        ["expanded"] = Settings.Expanded,
        ["x"] = Math.Round(Settings.X, 4),
        ["y"] = Math.Round(Settings.Y, 4),
        ["lasso_armed"] = _armed,
        ["loop_points"] = Sweep.Loop.Count,
        ["buttons"] = _buttons.DeepClone(),
        ["missed_press"] = _missed,
    };
}
