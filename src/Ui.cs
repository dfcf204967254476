/*
 * Immediate-mode drawing helpers meant to be called inside OnGUI. Fill tints the built-in white
 * texture and restores GUI.color afterwards. Frame builds a border from four filled strips. Button
 * combines fill, frame, label and Click, which answers true only for a mouse-down inside the rect
 * and consumes that event.
 */
using UnityEngine;

namespace WoodKit;

public static class Ui
{
    public static void Fill(Rect r, Color color)
    {
        var old = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        // Restoring the colour keeps later GUI calls from inheriting the tint.
        GUI.color = old;
    }

    public static void Frame(Rect r, Color color, float thickness)
    {
        Fill(new Rect(r.x, r.y, r.width, thickness), color);
        // Strips lie inside the rect, so a 1-pixel frame on a rect at x 0 and 100 wide covers x 0
        // to 1 and 99 to 100.
        Fill(new Rect(r.x, r.yMax - thickness, r.width, thickness), color);
        Fill(new Rect(r.x, r.y, thickness, r.height), color);
        Fill(new Rect(r.xMax - thickness, r.y, thickness, r.height), color);
    }

    /// <summary>The shadow is the same label in black, drawn first one pixel down and right.</summary>
    public static void Text(Rect r, string text, int size, Color color, TextAnchor anchor, bool bold, bool shadow)
    {
        var style = new GUIStyle { fontSize = size, alignment = anchor, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal };
        if (shadow)
        {
            // The shadow takes 80% of the text's alpha, so a label at 0.4 alpha gets a 0.32
            // shadow.
            style.normal.textColor = new Color(0f, 0f, 0f, 0.8f * color.a);
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, style);
        }
        style.normal.textColor = color;
        GUI.Label(r, text, style);
    }

    public static bool Hover(Rect r) => r.Contains(Event.current.mousePosition);

    /// <summary>A mouse-down inside the rect; the event is used up so nothing under it sees the click.</summary>
    public static bool Click(Rect r)
    {
        var e = Event.current;
        if (e.type != EventType.MouseDown || !r.Contains(e.mousePosition)) return false;
        e.Use();
        return true;
    }

    public static bool Button(Rect r, string label, bool enabled, bool accent, int size)
    {
        var face = accent ? new Color(0.55f, 0.2f, 0.45f) : new Color(0.18f, 0.17f, 0.22f);
        // Hovering multiplies the face by 1.4, so the plain face's 0.18 red becomes about 0.25.
        Fill(r, enabled && Hover(r) ? face * 1.4f : face);
        Frame(r, new Color(1f, 1f, 1f, enabled ? 0.5f : 0.2f), 1f);
        Text(r, label, size, enabled ? Color.white : new Color(1f, 1f, 1f, 0.4f), TextAnchor.MiddleCenter, true, true);
        // A disabled button never calls Click, so the event is left for whatever lies under it.
        return enabled && Click(r);
    }
}
