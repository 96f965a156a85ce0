using UnityEngine;

namespace BELTEBEX.PrivonorCommon;

/// <summary>Drawing with Unity's IMGUI; call from OnGUI.</summary>
public static class Ui
{
    public static void Fill(Rect r, Color c)
    {
        var was = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = was;
    }

    /// <summary>An outline of this thickness inside the rectangle.</summary>
    public static void Frame(Rect r, Color c, float thickness)
    {
        Fill(new Rect(r.x, r.y, r.width, thickness), c);
        Fill(new Rect(r.x, r.yMax - thickness, r.width, thickness), c);
        Fill(new Rect(r.x, r.y, thickness, r.height), c);
        Fill(new Rect(r.xMax - thickness, r.y, thickness, r.height), c);
    }

    static GUIStyle Style(GUIStyle skin, int size, Color c, TextAnchor anchor, bool bold)
    {
        var s = new GUIStyle(skin) { fontSize = size, alignment = anchor, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal };
        s.normal.textColor = c;
        return s;
    }

    /// <summary>A label, with a dark copy one pixel off behind it when shadow is set.</summary>
    public static void Text(Rect r, string text, int size, Color c, TextAnchor anchor, bool bold, bool shadow)
    {
        if (shadow) { GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, Style(GUI.skin.label, size, new Color(0, 0, 0, c.a * 0.8f), anchor, bold)); }
        GUI.Label(r, text, Style(GUI.skin.label, size, c, anchor, bold));
    }

    /// <summary>True only when the button is enabled and was clicked. A selected button shows bold.</summary>
    public static bool Button(Rect r, string text, bool enabled, bool selected, int size)
    {
        var was = GUI.enabled;
        GUI.enabled = enabled;
        bool clicked = GUI.Button(r, text, Style(GUI.skin.button, size, Color.white, TextAnchor.MiddleCenter, selected));
        GUI.enabled = was;
        return clicked && enabled;
    }
}
