/*
 * Supplies the drawn pieces of the station input picker: a background image with a stored base
 * alpha, a procedurally built gear icon, a font chooser and a drag forwarder. The gear icon builds
 * its whole mesh in OnPopulateMesh from its rect and colour, so it needs no texture. The font
 * chooser tests each candidate font against sample characters of the game language and caches
 * whichever passes. It must be disposed so that the OS fonts it made are destroyed. The drag
 * handler passes the picker's drag events to its owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ellavex.ManualStationPull.UI;

internal sealed class SelectorBackground : Image
{
    internal float BaseAlpha;
}

internal sealed class SelectorGearIcon : MaskableGraphic
{
    /// <summary>
    /// Builds a ring of 48 outline points, each paired with a point on the inner hole, and fills
    /// the band between neighbouring pairs with two triangles.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        var r = GetPixelAdjustedRect();
        // Radius comes from the shorter side, so the gear stays round and inside a rect that is
        // not square.
        var outer = Mathf.Min(r.width, r.height) / 2f;
        const int teeth = 12, points = teeth * 4;
        for (var i = 0; i < points; i++)
        {
            var angle = i * Mathf.PI * 2f / points;
            var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            // In each run of four points the third and fourth reach full radius and the rest sit at
            // 0.76, so 48 points give twelve raised tips.
            var quartet = i % 4;
            var radius = quartet == 2 || quartet == 3 ? outer : outer * 0.76f;
            mesh.AddVert(r.center + direction * radius, color, Vector2.zero);
            // The inner vertex at 0.34 of the radius leaves a hole in the middle, so point i owns
            // vertices 2i (outer) and 2i+1 (inner).
            mesh.AddVert(r.center + direction * (outer * 0.34f), color, Vector2.zero);
        }
        for (var i = 0; i < points; i++)
        {
            var o = i * 2;
            // The modulo wraps the last point onto point 0, which closes the ring. For i = 47, n
            // is 0.
            var n = (i + 1) % points * 2;
            mesh.AddTriangle(o, o + 1, n);
            mesh.AddTriangle(n, o + 1, n + 1);
        }
    }
}

/// <summary>Cached fonts per game language, falling back to installed OS fonts.</summary>
internal sealed class SelectorFonts
{
    private readonly Dictionary<string, Font> fonts = new();
    private readonly List<Font> created = new();

    internal Font ForLanguage(Font gameFont, string language)
    {
        // A cached font counts only while the Unity object is still alive; a destroyed font falls
        // through and is looked up again.
        if (fonts.TryGetValue(language, out var cachedFont) && cachedFont) return cachedFont;
        var probe = language switch
        {
            "Russian" => "ДдЁёЖжЯя",
            "Chinese" => "选择矿背景缩放优先级",
            "Chinese_Trad" => "選擇礦背景縮放優先順序",
            "German" => "ÄäÖöÜüß",
            "Spanish" => "ÁáÍíÑñ¿¡",
            "French" => "Ééàçœ",
            _ => "Aa"
        };
        // A font passes only if it has every probe character. Unknown languages test only "Aa".
        bool Covers(Font font) => font && probe.All(font.HasCharacter);
        if (Covers(gameFont)) return fonts[language] = gameFont;

        // Fonts already loaded in memory are tried next, before any OS font is created.
        var loaded = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(Covers);
        if (loaded) return fonts[language] = loaded;

        var candidates = language switch
        {
            "Chinese" => new[] { "Microsoft YaHei UI", "Microsoft YaHei", "Noto Sans CJK SC", "PingFang SC", "WenQuanYi Zen Hei", "SimSun" },
            "Chinese_Trad" => new[] { "Microsoft JhengHei", "Noto Sans CJK TC", "PingFang TC", "Microsoft YaHei", "SimSun" },
            _ => new[] { "Segoe UI", "Arial", "Noto Sans", "DejaVu Sans", "Liberation Sans" }
        };
        var installed = Font.GetOSInstalledFontNames();
        foreach (var fontName in candidates.Where(n => installed.Contains(n, StringComparer.OrdinalIgnoreCase)))
        {
            // A new OS font is kept only if it covers the probe. It is then hidden from save and
            // unload and tracked for Dispose. Fonts that fail are destroyed at once.
            var os = Font.CreateDynamicFontFromOSFont(fontName, 18);
            if (Covers(os))
            {
                os.hideFlags = HideFlags.HideAndDontSave;
                created.Add(os);
                return fonts[language] = os;
            }
            if (os) UnityEngine.Object.Destroy(os);
        }
        // When nothing matches, the game font is returned without caching, so the whole search
        // runs again on the next call.
        return gameFont;
    }

    /// <summary>
    /// Destroys only fonts this object created. Game and loaded fonts stay alive, and the cache is
    /// emptied so that no destroyed font is handed out.
    /// </summary>
    internal void Dispose()
    {
        foreach (var font in created)
            if (font) UnityEngine.Object.Destroy(font);
        created.Clear();
        fonts.Clear();
    }
}

internal sealed class SelectorDrag : MonoBehaviour, IBeginDragHandler, IDragHandler
{
    /// <summary>
    /// Must be assigned before any drag event arrives. The flag passed on tells the owner whether
    /// the drag is starting or continuing.
    /// </summary>
    internal OreSelectorUI Owner = null!;
    public void OnBeginDrag(PointerEventData e) => Owner.Drag(e, true);
    public void OnDrag(PointerEventData e) => Owner.Drag(e, false);
}
