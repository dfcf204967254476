/*
 * Builds and edits a placed neon sign. Each sign is a dark backplate cube, one generated tube mesh
 * that traces stroke glyphs for the sign's text, and a point light in the chosen colour. Refresh
 * rebuilds a placed sign only when its colour or text differs from what Shown last recorded for
 * that object. UpdateAll refreshes every placement whose spec id is "ns_neonsign" and then runs
 * the edit menu through Update. TryUse opens the menu through Begin, which copies the sign's text
 * and colour into the shared Buf and _color; Update and DrawGui edit these while _target is set,
 * and Close writes them back, saves the record and rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using KeyCode = UnityEngine.KeyCode;
using Light = UnityEngine.Light;
using Material = UnityEngine.Material;
using Mesh = UnityEngine.Mesh;
using MeshFilter = UnityEngine.MeshFilter;
using MeshRenderer = UnityEngine.MeshRenderer;
using WoodKit;
using static WoodKit.Placement;
using Rect = UnityEngine.Rect;

namespace NeonSigns;

/// <summary>
/// A standalone neon sign builder.
///
/// Build a dark backplate, then bend a tube through simple stroke glyphs, then put a matching coloured
/// light in front of the sign. Type while the menu is open and Enter saves.
/// </summary>
internal static class NeonSign
{
    /// <summary>
    /// A sign's Channel is wrapped into this array by ColorIndex, so any int picks an entry.
    /// </summary>
    public static readonly (string Name, Color Color)[] Colors =
    {
        ("Pink",    new Color(1.00f, 0.22f, 0.72f)),
        ("Red",     new Color(1.00f, 0.10f, 0.10f)),
        ("Orange",  new Color(1.00f, 0.45f, 0.08f)),
        ("Yellow",  new Color(1.00f, 0.88f, 0.20f)),
        ("Green",   new Color(0.20f, 1.00f, 0.35f)),
        ("Aqua",    new Color(0.20f, 0.95f, 1.00f)),
        ("Blue",    new Color(0.25f, 0.40f, 1.00f)),
        ("Purple",  new Color(0.65f, 0.25f, 1.00f)),
        ("White",   new Color(1.00f, 0.96f, 0.90f)),
    };

    /// <summary>
    /// Clean substitutes this for null or whitespace-only text, so a sign never builds from empty
    /// text.
    /// </summary>
    public const string DefaultText = "OPEN";
    /// <summary>
    /// Only the typing menu enforces the per-line limit. Build checks only the line count.
    /// </summary>
    public const int MaxLine = 16;
    public const int MaxLines = 2;

    /// <summary>
    /// Glyph coordinates run 0 to 5 high and Build scales them by 0.048, and 5 × 0.048 = 0.24
    /// matches this height. Tube is the tube radius and Pad is the backplate margin on each side.
    /// </summary>
    private const float LetterH = 0.24f;
    private const float Tube = 0.011f;
    private const float Pad = 0.10f;

    // Stroke glyphs: strokes are split by ';', points by ' ', coordinates by ','.
    private static readonly Dictionary<char, string> Glyphs = new()
    {
        ['A'] = "0,0 0,3.8 1.2,5 1.8,5 3,3.8 3,0;0,2.4 3,2.4",
        ['B'] = "0,0 0,5 2.2,5 2.8,4.4 2.8,3.1 2.2,2.5 0,2.5;2.2,2.5 3,1.8 3,0.6 2.4,0 0,0",
        ['C'] = "3,4.3 2.3,5 0.7,5 0,4.3 0,0.7 0.7,0 2.3,0 3,0.7",
        ['D'] = "0,0 0,5 1.8,5 3,3.8 3,1.2 1.8,0 0,0",
        ['E'] = "3,0 0,0 0,5 3,5;0,2.5 2.2,2.5",
        ['F'] = "0,0 0,5 3,5;0,2.5 2.2,2.5",
        ['G'] = "3,4.3 2.3,5 0.7,5 0,4.3 0,0.7 0.7,0 2.3,0 3,0.7 3,2.2 1.7,2.2",
        ['H'] = "0,0 0,5;3,0 3,5;0,2.5 3,2.5",
        ['I'] = "0.6,5 2.4,5;1.5,5 1.5,0;0.6,0 2.4,0",
        ['J'] = "0.8,5 3,5;2.2,5 2.2,0.7 1.5,0 0.7,0 0,0.7 0,1.2",
        ['K'] = "0,0 0,5;3,5 0,2;1,2.9 3,0",
        ['L'] = "0,5 0,0 3,0",
        ['M'] = "0,0 0,5 1.5,2.8 3,5 3,0",
        ['N'] = "0,0 0,5 3,0 3,5",
        ['O'] = "0.7,0 2.3,0 3,0.7 3,4.3 2.3,5 0.7,5 0,4.3 0,0.7 0.7,0",
        ['P'] = "0,0 0,5 2.3,5 3,4.3 3,3.2 2.3,2.5 0,2.5",
        ['Q'] = "0.7,0 2.3,0 3,0.7 3,4.3 2.3,5 0.7,5 0,4.3 0,0.7 0.7,0;1.8,1.2 3.1,-0.2",
        ['R'] = "0,0 0,5 2.3,5 3,4.3 3,3.2 2.3,2.5 0,2.5;1.3,2.5 3,0",
        ['S'] = "3,4.3 2.3,5 0.7,5 0,4.3 0,3.2 0.7,2.5 2.3,2.5 3,1.8 3,0.7 2.3,0 0.7,0 0,0.7",
        ['T'] = "0,5 3,5;1.5,5 1.5,0",
        ['U'] = "0,5 0,0.7 0.7,0 2.3,0 3,0.7 3,5",
        ['V'] = "0,5 1.5,0 3,5",
        ['W'] = "0,5 0.6,0 1.5,3 2.4,0 3,5",
        ['X'] = "0,5 3,0;0,0 3,5",
        ['Y'] = "0,5 1.5,2.6 3,5;1.5,2.6 1.5,0",
        ['Z'] = "0,5 3,5 0,0 3,0",
        ['0'] = "0.7,0 2.3,0 3,0.7 3,4.3 2.3,5 0.7,5 0,4.3 0,0.7 0.7,0",
        ['1'] = "0.7,4 1.7,5 1.7,0;0.7,0 2.7,0",
        ['2'] = "0,4.3 0.7,5 2.3,5 3,4.3 3,3.3 0,0 3,0",
        ['3'] = "0,4.3 0.7,5 2.3,5 3,4.3 3,3.2 2.3,2.5 1,2.5;2.3,2.5 3,1.8 3,0.7 2.3,0 0.7,0 0,0.7",
        ['4'] = "2.3,0 2.3,5 0,1.5 3,1.5",
        ['5'] = "3,5 0,5 0,2.8 2.3,2.8 3,2.1 3,0.7 2.3,0 0.7,0 0,0.7",
        ['6'] = "2.8,4.6 2.2,5 0.7,5 0,4.3 0,0.7 0.7,0 2.3,0 3,0.7 3,2 2.3,2.7 0.7,2.7 0,2",
        ['7'] = "0,5 3,5 1.2,0",
        ['8'] = "0.7,2.5 0,3.2 0,4.3 0.7,5 2.3,5 3,4.3 3,3.2 2.3,2.5 0.7,2.5 0,1.8 0,0.7 0.7,0 2.3,0 3,0.7 3,1.8 2.3,2.5",
        ['9'] = "0.2,0.4 0.8,0 2.3,0 3,0.7 3,4.3 2.3,5 0.7,5 0,4.3 0,3 0.7,2.3 2.3,2.3 3,3",
        ['!'] = "0.5,5 0.5,1.5;0.5,0.35 0.5,0",
        ['.'] = "0.4,0.35 0.4,0",
        [','] = "0.6,0.4 0.3,-0.5",
        ['?'] = "0,4.3 0.7,5 2.3,5 3,4.3 3,3.3 1.5,2.2 1.5,1.4;1.5,0.35 1.5,0",
        ['\''] = "0.4,5 0.4,3.8",
        ['"'] = "0.3,5 0.3,3.8;1.2,5 1.2,3.8",
        ['-'] = "0.3,2.5 2.2,2.5",
        ['+'] = "0.2,2.5 2.8,2.5;1.5,1.2 1.5,3.8",
        ['='] = "0.3,1.8 2.7,1.8;0.3,3.2 2.7,3.2",
        ['&'] = "3,0 0.6,3.6 0.6,4.4 1.2,5 1.8,5 2.4,4.4 2.4,3.8 0,1.6 0,0.6 0.6,0 1.6,0 3,1.6",
        ['#'] = "0.9,0 0.9,5;2.1,0 2.1,5;0,1.7 3,1.7;0,3.3 3,3.3",
        ['$'] = "3,4.3 2.3,5 0.7,5 0,4.3 0,3.2 0.7,2.5 2.3,2.5 3,1.8 3,0.7 2.3,0 0.7,0 0,0.7;1.5,5.6 1.5,-0.6",
        ['/'] = "0,0 3,5",
        [':'] = "0.4,3.6 0.4,3.25;0.4,1.25 0.4,0.9",
        ['*'] = "1.5,1.3 1.5,3.7;0.4,1.9 2.6,3.1;0.4,3.1 2.6,1.9",
        ['('] = "1.2,5 0.3,3.8 0.3,1.2 1.2,0",
        [')'] = "0,5 0.9,3.8 0.9,1.2 0,0",
        ['<'] = "1.5,0 0,2.6 0,4 0.7,4.8 1.5,4 2.3,4.8 3,4 3,2.6 1.5,0",
    };

    /// <summary>
    /// Each character is parsed once and cached here, including characters with no glyph, which
    /// cache an empty stroke list.
    /// </summary>
    private static readonly Dictionary<char, (List<Vector2[]> strokes, float width)> Parsed = new();
    /// <summary>
    /// Maps a sign's GameObject instance ID to the colour and text last built on it, so Refresh can
    /// skip identical rebuilds.
    /// </summary>
    private static readonly Dictionary<int, (int color, string text)> Shown = new();

    /// <summary>
    /// Text that is not blank is returned as given, without trimming.
    /// </summary>
    public static string Clean(string? s) => string.IsNullOrWhiteSpace(s) ? DefaultText : s;
    /// <summary>
    /// The double modulo keeps negative values in range. For example, -1 gives ((-1 % 9) + 9) % 9 =
    /// 8 (White) and 10 gives 1 (Red).
    /// </summary>
    public static int ColorIndex(int c) => ((c % Colors.Length) + Colors.Length) % Colors.Length;
    /// <summary>
    /// Lower-case letters pass because they are upper-cased before lookup, which matches Build
    /// upper-casing the text.
    /// </summary>
    public static bool CanShow(char c) => c == ' ' || Glyphs.ContainsKey(char.ToUpperInvariant(c));

    private static (List<Vector2[]> strokes, float width) Glyph(char c)
    {
        // The cache is keyed by the exact char. Build always passes upper-cased characters.
        if (Parsed.TryGetValue(c, out var cached)) return cached;
        var list = new List<Vector2[]>();
        // Characters without a glyph, space included, get no strokes and a 1.6-unit advance, so
        // they leave a blank gap.
        float width = 1.6f;
        if (Glyphs.TryGetValue(c, out var src))
        {
            // The width is the largest x among all points, so negative x values (as in ',' or 'Q')
            // never widen the advance.
            width = 0f;
            foreach (var stroke in src.Split(';'))
            {
                var pts = new List<Vector2>();
                foreach (var pair in stroke.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var xy = pair.Split(',');
                    // Parsing uses the invariant culture so that "1.5" parses the same under
                    // locales that use a comma as the decimal separator.
                    var p = new Vector2(float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
                    pts.Add(p);
                    width = Mathf.Max(width, p.x);
                }
                // A stroke with fewer than two points has no segment to draw, so it is dropped.
                if (pts.Count >= 2) list.Add(pts.ToArray());
            }
            // Narrow glyphs get at least 0.8 units of advance. For example, '.' has a maximum x of
            // 0.4 but advances 0.8.
            width = Mathf.Max(width, 0.8f);
        }
        var res = (list, width);
        Parsed[c] = res;
        return res;
    }

    /// <summary>Default model. The glow is a point light; the tubes are one generated mesh.</summary>
    public static GameObject Model()
    {
        var go = Models.NewRoot("NS_NeonSign");
        // The default model shows DefaultText in colour 0 (Pink).
        Build(go.transform, DefaultText, 0);
        return go;
    }

    private static Material TubeMat(int color)
    {
        var c = Colors[ColorIndex(color)].Color;
        // The material name carries the wrapped index, so each palette colour gets its own named
        // material. The last argument is the colour scaled by 3.2.
        return Models.Mat("neon_tube_" + ColorIndex(color), c, 0f, 0.6f, c * 3.2f);
    }

    private static void Build(Transform root, string text, int color)
    {
        // Each old child is detached before Destroy because Destroy takes effect only at the end
        // of the frame. Without detaching, later Find calls and the new children with the same
        // names would clash with the old ones.
        var old = root.Find("NeonBack");
        if (old != null) { old.SetParent(null, false); UnityEngine.Object.Destroy(old.gameObject); }
        old = root.Find("NeonTubes");
        // A mesh made in code outlives its object, so the tube mesh is destroyed as well.
        if (old != null) { old.SetParent(null, false); UnityEngine.Object.Destroy(old.GetComponent<MeshFilter>()?.sharedMesh); UnityEngine.Object.Destroy(old.gameObject); }
        old = root.Find("NeonGlow");
        if (old != null) { old.SetParent(null, false); UnityEngine.Object.Destroy(old.gameObject); }

        // Text is upper-cased to match the glyph keys. Lines past MaxLines are discarded.
        var lines = Clean(text).ToUpperInvariant().Split('\n');
        if (lines.Length > MaxLines) Array.Resize(ref lines, MaxLines);

        // scale converts glyph units to local units, and gap is the letter spacing in glyph units.
        // The line pitch ls is 0.24 + 0.132 = 0.372.
        const float scale = 0.048f, gap = 1.10f;
        const float ls = LetterH + 0.132f;
        var widths = new float[lines.Length];
        float horiz = 0f;
        for (int r = 0; r < lines.Length; r++)
        {
            float w = 0f;
            var line = lines[r];
            // A line's width is each glyph's width plus gap, scaled, minus the trailing gap. For
            // "OPEN", four glyphs of width 3 give 4 × 4.1 × 0.048 = 0.7872, and subtracting 0.0528
            // leaves 0.7344. An empty line is clamped to 0.
            for (int i = 0; i < line.Length; i++) w += (Glyph(line[i]).width + gap) * scale;
            widths[r] = Mathf.Max(0f, w - gap * scale);
            horiz = Mathf.Max(horiz, widths[r]);
        }
        // The total text height is one letter plus one line pitch per extra line. Two lines give
        // 0.24 + 0.372 = 0.612.
        float vert = LetterH + (lines.Length - 1) * ls;
        // The backplate's front face sits at z 0.024, so tubes of radius 0.011 centred at 0.045
        // stand clear in front of it.
        const float z = 0.045f;

        var verts = new List<Vector3>();
        var tris = new List<int>();
        // First line is the top line when there are two.
        for (int r = 0; r < lines.Length; r++)
        {
            // y is the baseline of row r, which centres the block vertically. One line gives 0.12
            // − 0.24 = −0.12, so letters span −0.12 to 0.12. With two lines the baselines are
            // 0.066 and −0.306.
            float y = vert * 0.5f - LetterH - r * ls;
            // Each line starts half its own width left of centre, so lines of different lengths
            // are each centred.
            float x = -widths[r] * 0.5f;
            var line = lines[r];
            for (int i = 0; i < line.Length; i++)
            {
                var g = Glyph(line[i]);
                foreach (var stroke in g.strokes)
                {
                    for (int j = 0; j + 1 < stroke.Length; j++)
                    {
                        // X is negated so the text reads left to right when seen from the +z side,
                        // where the tubes and the light sit.
                        var a = new Vector3(-(x + stroke[j].x * scale), y + stroke[j].y * scale, z);
                        var b = new Vector3(-(x + stroke[j + 1].x * scale), y + stroke[j + 1].y * scale, z);
                        AddTube(verts, tris, a, b, Tube);
                    }
                }
                // The advance uses the same width-plus-gap formula as the measuring pass, so the
                // drawn line matches widths[r].
                x += (g.width + gap) * scale;
            }
        }

        // The cube is centred at z 0.012 with depth 0.024, so it spans z 0 to 0.024. It covers the
        // widest line and the full text height plus Pad on every side.
        Part(root, PrimitiveType.Cube, new Vector3(0f, 0f, 0.012f),
            new Vector3(horiz + Pad * 2f, vert + Pad * 2f, 0.024f),
            Models.Mat("neon_back", new Color(0.018f, 0.018f, 0.022f), 0.20f, 0.75f, null),
            collider: true, name: "NeonBack").layer = root.gameObject.layer;

        // Text made only of characters without glyphs produces no vertices, and then no tube
        // object is made. The plate and the light are still built.
        if (verts.Count > 0)
        {
            var tubeGo = new GameObject("NeonTubes");
            tubeGo.transform.SetParent(root, false);
            tubeGo.layer = root.gameObject.layer;
            var m = new Mesh { name = "NS_NeonTubes" };
            m.vertices = verts.ToArray();
            m.triangles = tris.ToArray();
            m.RecalculateNormals();
            m.RecalculateBounds();
            // Because the mesh is created here, it is destroyed explicitly at the start of the
            // next Build.
            tubeGo.AddComponent<MeshFilter>().sharedMesh = m;
            var tubeRenderer = tubeGo.AddComponent<MeshRenderer>();
            tubeRenderer.sharedMaterial = TubeMat(color);
            // Any exception from setting the shadow mode is swallowed, so the sign still builds.
            try { tubeRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; } catch { }
        }

        var glowGo = new GameObject("NeonGlow");
        glowGo.transform.SetParent(root, false);
        // The light sits 0.45 in front of the sign, on the same side as the tubes.
        glowGo.transform.localPosition = new Vector3(0f, 0f, 0.45f);
        var light = glowGo.AddComponent<Light>();
        light.type = LightType.Point;
        // The range grows with the widest line, clamped to 2.5–6. For "OPEN", 2.2 + 0.7344 gives
        // about 2.93.
        light.range = Mathf.Clamp(2.2f + horiz, 2.5f, 6.0f);
        light.intensity = 1.30f;
        light.shadows = LightShadows.None;
        light.color = Colors[ColorIndex(color)].Color;
    }

    /// <summary>
    /// This wraps Models.Prim and renames the result only when a name is given.
    /// </summary>
    private static GameObject Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale,
        Material m, bool collider = false, string? name = null)
    {
        var g = Models.Prim(type, parent, pos, scale, m, null, collider);
        if (name != null) g.name = name;
        return g;
    }

    /// <summary>
    /// Returns true when there is no local player, or the player is arrested, asleep, or reports
    /// not alive. If reading any of these throws, it returns false, so the menu stays open.
    /// </summary>
    private static bool PlayerOut()
    {
        try
        {
            var p = Il2CppScheduleOne.PlayerScripts.Player.Local;
            if (p == null) return true;
            if (p.IsArrested || p.IsSleeping) return true;
            var ph = p.Health;
            if (ph != null && !ph.IsAlive) return true;
        }
        catch { }
        return false;
    }

    public static void UpdateAll()
    {
        // Null placements, those without a GameObject and those without a spec are skipped.
        // Refresh itself avoids rebuilding unchanged signs.
        foreach (var p in Placement.All)
            if (p?.Go != null && p.Spec != null && p.Spec.Id == "ns_neonsign") Refresh(p);
        Update();
    }

    // ---------------- geometry ----------------

    private static void AddTube(List<Vector3> v, List<int> t, Vector3 a, Vector3 b, float r)
    {
        // Adds an eight-sided tube with a fan cap at each end, which is 18 vertices and 32
        // triangles per segment. All segments go into one shared vertex and triangle list.
        var d = b - a;
        float len = d.magnitude;
        // Near-zero segments, such as a glyph point repeated, are skipped because the direction
        // cannot be normalised.
        if (len < 1e-4f) return;
        d /= len;
        // Each end is pushed out by 0.9 of the radius so neighbouring segments overlap at corners
        // and no gap shows at the joints.
        a -= d * r * 0.9f; b += d * r * 0.9f;
        // side is perpendicular to the segment within the sign plane. The up fallback covers a
        // direction parallel to forward, where the cross product would vanish.
        var side = Vector3.Cross(d, Vector3.forward);
        if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(d, Vector3.up);
        side.Normalize();
        var up = Vector3.Cross(side, d);
        // Ring vertices alternate between the two ends: start + 2i is at a and start + 2i + 1 is
        // at b.
        int start = v.Count;
        const int seg = 8;
        for (int i = 0; i < seg; i++)
        {
            float ang = i * Mathf.PI * 2f / seg;
            var o = (side * Mathf.Cos(ang) + up * Mathf.Sin(ang)) * r;
            v.Add(a + o);
            v.Add(b + o);
        }
        for (int i = 0; i < seg; i++)
        {
            // Taking (i + 1) % seg joins the last ring vertex back to the first, closing the tube.
            int a1 = start + i * 2, b1 = start + ((i + 1) % seg) * 2;
            t.Add(a1); t.Add(b1); t.Add(a1 + 1);
            t.Add(b1); t.Add(b1 + 1); t.Add(a1 + 1);
        }
        // The two end centres anchor the fans that close each end of the tube.
        int capStart = v.Count; v.Add(a);
        int capEnd = v.Count; v.Add(b);
        for (int i = 0; i < seg; i++)
        {
            int a1 = start + i * 2, b1 = start + ((i + 1) % seg) * 2;
            t.Add(capStart); t.Add(a1); t.Add(b1);
            t.Add(capEnd); t.Add(b1 + 1); t.Add(a1 + 1);
        }
    }

    public static void Refresh(Placed p)
    {
        // A sign whose object is gone is skipped, and its Shown entry is left as it was.
        if (p.Go == null) return;
        int id = p.Go.GetInstanceID();
        int color = ColorIndex(p.Channel);
        string text = Clean(p.Text);
        // Text comparison is ordinal, so any change in case or character triggers a rebuild.
        if (Shown.TryGetValue(id, out var old) && old.color == color && string.Equals(old.text, text, StringComparison.Ordinal)) return;
        try { Build(p.Go.transform, text, color); }
        catch (Exception e) { Core.Log?.Warning($"Neon sign: couldn't build \"{text}\" ({e.Message})."); }
        // Shown is recorded even after a failed build, so the same text and colour are not rebuilt
        // again until one of them changes.
        Shown[id] = (color, text);
    }

    public static void Reset()
    {
        Shown.Clear();
        // Open signs are closed without saving.
        if (Open) Close(false);
    }

    public static bool TryUse(Placed p, out string hint)
    {
        // Newlines are shown as spaces in the hint. This always returns true, and a press of the
        // view key also opens the menu.
        hint = $"Neon sign: \"{Clean(p.Text).Replace('\n', ' ')}\"    [{Core.ViewKey}] Change the words or colour    [Hold Right Click] Pick up";
        if (InputUtil.Down(Core.ViewKey)) Begin(p);
        return true;
    }

    // ---------------- menu: words + colour ----------------

    private static Placed? _target;
    private static int _color;
    /// <summary>
    /// Update ignores input on this frame and the next one.
    /// </summary>
    private static int _openedFrame;
    private static readonly StringBuilder Buf = new();
    public static bool Open => _target != null;
    private const string MenuName = "HTF_NeonSign";

    private static void Begin(Placed p)
    {
        // A second Begin while the menu is open is ignored.
        if (_target != null) return;
        _target = p;
        _color = ColorIndex(p.Channel);
        // The buffer starts from the cleaned, upper-cased text, so a blank sign opens showing the
        // default text.
        Buf.Clear(); Buf.Append(Clean(p.Text).ToUpperInvariant());
        _openedFrame = UnityEngine.Time.frameCount;
        FybCommon.FortifyApi.OpenMenu(MenuName);
        Typing(true);
    }

    private static void Close(bool save)
    {
        // _target is cleared first so Open is already false while saving and rebuilding.
        var p = _target; _target = null;
        Typing(false);
        FybCommon.FortifyApi.CloseMenu(MenuName);
        if (save && p != null && p.Go != null)
        {
            // Leading and trailing newlines and spaces are trimmed. A buffer left blank saves as
            // the default text.
            string t = Buf.ToString().Trim('\n', ' ');
            p.Text = string.IsNullOrWhiteSpace(t) ? DefaultText : t;
            p.Channel = _color;
            // The record is updated before Refresh, and Refresh rebuilds only if the text or
            // colour changed.
            Placement.UpdateRecord(p);
            Refresh(p);
            // Newlines are logged as '/'.
            Core.Log?.Msg($"Neon sign: \"{p.Text.Replace('\n', '/')}\" in {Colors[_color].Name.ToLowerInvariant()}.");
        }
    }

    private static void Typing(bool on)
    {
        // InputUtil and the game's typing flag are both toggled, and a failure on the game side is
        // ignored.
        InputUtil.Suppressed = on;
        try { Il2CppScheduleOne.GameInput.IsTyping = on; } catch { }
    }

    public static void Update()
    {
        if (_target == null) return;
        // If the sign is destroyed or the player is out, the menu closes without saving.
        if (_target.Go == null || PlayerOut()) { Close(false); return; }
        if (UnityEngine.Time.frameCount - _openedFrame < 2) return;
        if (InputUtil.RawDown(KeyCode.Escape)) { Close(false); return; }

        bool shift = InputUtil.RawHeld(KeyCode.LeftShift) || InputUtil.RawHeld(KeyCode.RightShift);
        var typed = TypedThisFrame(shift);
        // Any other character is upper-cased and appended only if it has a glyph and its line is
        // under MaxLine.
        for (int i = 0; i < typed.Length; i++)
        {
            char c = typed[i];
            // Backspace can remove a newline, which merges the two lines back.
            if (c == '\b') { if (Buf.Length > 0) Buf.Length--; }
            else if (c == '\n' || c == '\r')
            {
                if (shift)
                {
                    // A second line is allowed only after a non-empty first line, and never past
                    // MaxLines.
                    if (LineCount() < MaxLines && CurrentLineLength() > 0) Buf.Append('\n');   // Shift+Enter: a second line
                }
                else
                {
                    // Plain Enter saves and stops, so characters after it in the same frame are
                    // dropped.
                    Close(true);
                    return;
                }
            }
            else if (CanShow(c) && CurrentLineLength() < MaxLine) Buf.Append(char.ToUpperInvariant(c));
        }
    }

    private static int LineCount()
    {
        // The count is one more than the number of newlines in the buffer.
        int n = 1;
        for (int i = 0; i < Buf.Length; i++) if (Buf[i] == '\n') n++;
        return n;
    }

    private static int CurrentLineLength()
    {
        int n = 0;
        // Counts the characters after the last newline, or the whole buffer if there is none.
        for (int i = Buf.Length - 1; i >= 0 && Buf[i] != '\n'; i--) n++;
        return n;
    }

    /// <summary>
    /// This key table is used only by the fallback path in TypedThisFrame.
    /// </summary>
    private static readonly (KeyCode key, char normal, char shifted)[] Keys = BuildKeys();

    private static (KeyCode, char, char)[] BuildKeys()
    {
        var l = new List<(KeyCode key, char normal, char shifted)>();
        // This relies on KeyCode.A to KeyCode.Z being consecutive values.
        for (char c = 'A'; c <= 'Z'; c++) l.Add((KeyCode.A + (c - 'A'), c, c));
        // Index d gives the shifted character for digit d, so Shift+1 gives '!' and Shift+0 gives
        // ')'.
        const string shift = ")!@#$%^&*(";
        for (int d = 0; d <= 9; d++) l.Add((KeyCode.Alpha0 + d, (char)('0' + d), shift[d]));
        l.Add((KeyCode.Space, ' ', ' '));
        l.Add((KeyCode.Minus, '-', '-'));
        l.Add((KeyCode.Equals, '=', '+'));
        l.Add((KeyCode.Period, '.', '.'));
        // Shift+Comma gives '<', which the glyph table draws as a heart.
        l.Add((KeyCode.Comma, ',', '<'));
        l.Add((KeyCode.Quote, '\'', '"'));
        l.Add((KeyCode.Slash, '/', '?'));
        l.Add((KeyCode.Semicolon, ':', ':'));
        l.Add((KeyCode.Backspace, '\b', '\b'));
        l.Add((KeyCode.Return, '\n', '\n'));
        l.Add((KeyCode.KeypadEnter, '\n', '\n'));
        return l.ToArray();
    }

    /// <summary>
    /// Once set, this is never cleared, so the fallback stays in use for the rest of the run.
    /// </summary>
    private static bool _legacyBroken;

    private static string TypedThisFrame(bool shift)
    {
        // Once inputString has thrown, key edges are read instead.
        if (!_legacyBroken)
        {
            // Reading inputString follows the keyboard's own layout. If it throws, the key-table
            // path below is used from then on.
            try { return UnityEngine.Input.inputString ?? ""; }
            catch { _legacyBroken = true; }
        }
        var sb = new StringBuilder();
        foreach (var (key, normal, shifted) in Keys)
            if (InputUtil.RawDown(key)) sb.Append(shift ? shifted : normal);
        return sb.ToString();
    }

    // ---------------- gui ----------------

    public static void DrawGui()
    {
        // Nothing is drawn unless a sign is being edited.
        if (_target == null) return;
        float W = 640f, H = 360f;
        // The panel is 640 × 360, centred on the screen.
        var box = new Rect((UnityEngine.Screen.width - W) * 0.5f, (UnityEngine.Screen.height - H) * 0.5f, W, H);
        Ui.Fill(box, new Color(0.05f, 0.04f, 0.07f, 0.96f));
        Ui.Frame(box, Colors[_color].Color, 2f);
        Ui.Text(new Rect(box.x, box.y + 12, W, 34), "NEON SIGN", 26, Colors[_color].Color, TextAnchor.MiddleCenter, true, true);
        Ui.Text(new Rect(box.x, box.y + 46, W, 22), $"Type your words (up to {MaxLines} lines of {MaxLine}). Shift+Enter starts a new line. Type < for a heart.", 15, new Color(0.8f, 0.78f, 0.85f), TextAnchor.MiddleCenter, true, true);

        // Preview box with a blinking cursor.
        var pv = new Rect(box.x + 30, box.y + 80, W - 60, 96);
        Ui.Fill(pv, new Color(0f, 0f, 0f, 0.85f));
        Ui.Frame(pv, new Color(1f, 1f, 1f, 0.25f), 2f);
        float t = UnityEngine.Time.unscaledTime;
        // The cursor toggles every half second of unscaled time, so it keeps blinking even if game
        // time is paused.
        string cursor = ((int)(t * 2f) % 2 == 0) ? "_" : " ";
        // '<' is previewed as a heart, matching how the glyph table draws it.
        string shown = Buf.ToString().Replace("<", "♥") + cursor;
        Ui.Text(pv, shown, 32, Colors[_color].Color, TextAnchor.MiddleCenter, true, false);

        // Colour swatches.
        Ui.Text(new Rect(box.x + 30, box.y + 188, 200, 24), "Colour", 17, Color.white, TextAnchor.MiddleLeft, true, true);
        const float sp = 8f;
        float x = box.x + 30;
        float rowY = box.y + 214f;
        // Nine swatches share the width left after the margins and gaps: (640 − 60 − 64) / 9 ≈
        // 57.3 each.
        float sw = (W - 60 - (Colors.Length - 1) * sp) / Colors.Length;
        for (int n = 0; n < Colors.Length; n++)
        {
            var s = new Rect(x, rowY, sw, 40);
            // Unselected swatches are drawn at 55% brightness.
            Ui.Fill(s, Colors[n].Color * (n == _color ? 1f : 0.55f));
            bool sel = n == _color;
            Ui.Frame(s, sel ? Color.white : new Color(1f, 1f, 1f, 0.2f), sel ? 3f : 1f);
            if (Ui.Hover(s)) Ui.Text(new Rect(s.x - 10, s.yMax + 2, s.width + 20, 18), Colors[n].Name, 13, Color.white, TextAnchor.MiddleCenter, true, true);
            // A click changes _color only. The colour is saved to the sign only through
            // Close(true).
            if (Ui.Click(s)) _color = n;
            x += sw + sp;
        }

        // Save sits 160 units left of Cancel. Both close the menu and return at once, so no
        // further drawing happens that frame.
        if (Ui.Button(new Rect(box.x + W - 30 - 140 - 160, box.y + H - 66, 140, 44), "Save (Enter)",
                true, false, 17)) { Close(true); return; }
        if (Ui.Button(new Rect(box.x + W - 30 - 140, box.y + H - 66, 140, 44), "Cancel (Esc)",
                true, false, 17)) { Close(false); return; }
    }
}
