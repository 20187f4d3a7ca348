using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace OdinsThread;

/// <summary>
/// Draws the thread as one mesh over the map.
///
/// Each point is projected with the map's own texture size and pixel size, so the drawn position is
/// where the player stood.
///
/// It is one mesh, rebuilt whenever the visible range or the zoom changes and then reused.
/// SetVerticesDirty raises a flag; the work happens once, at the end of layout, for that frame.
/// </summary>
internal sealed class TrailGraphic : MaskableGraphic
{
    /// <summary>Two points closer together than this on screen draw as one.</summary>
    private const float MinStep = 1.5f;

    /// <summary>How often the fade is repainted when nothing else changes.</summary>
    private const float RefreshSeconds = 5f;

    /// <summary>
    /// Hard cap on quads per build, for the line and again for the markers. Past it the rest of the
    /// line is not drawn at this zoom; zooming in draws it, so no point is lost.
    /// </summary>
    private const int MaxQuads = 16000;

    internal RawImage MapImage;
    internal bool Large;

    private Rect _lastUv;
    private Vector2 _lastSize;
    private int _lastRevision = -1;
    private float _nextRefresh;
    private bool _warned;

    private int _quads;
    private readonly List<Vector2> _deaths = new List<Vector2>();
    private readonly List<float> _deathAlpha = new List<float>();
    private readonly List<Vector2> _portals = new List<Vector2>();
    private readonly List<float> _portalAlpha = new List<float>();
    private readonly UIVertex[] _quad = new UIVertex[4];

    private static readonly Color DeathColour = new(0.85f, 0.22f, 0.16f);
    private static readonly Color PortalColour = new(0.55f, 0.78f, 1f);

    protected override void Awake()
    {
        base.Awake();
        // Drawing is not something the map should swallow - the pins and the marker sit on top of it.
        raycastTarget = false;
    }

    private void LateUpdate()
    {
        Trail trail = Trail.Instance;
        if (MapImage == null || trail == null) return;

        Rect uv = MapImage.uvRect;
        Vector2 size = rectTransform.rect.size;

        // Rebuilding the mesh is worth skipping when nothing changed. The fade still has to be
        // repainted as time passes, so the mesh also goes out of date on a clock.
        bool moved = uv != _lastUv || size != _lastSize || trail.Revision != _lastRevision;
        bool due = Time.unscaledTime >= _nextRefresh;
        if (!moved && !due) return;

        _lastUv = uv;
        _lastSize = size;
        _lastRevision = trail.Revision;
        _nextRefresh = Time.unscaledTime + RefreshSeconds;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();

        Trail trail = Trail.Instance;
        Minimap map = Minimap.instance;
        if (trail == null || map == null || MapImage == null || trail.Points.Count == 0)
        {
            return;
        }

        Rect uv = MapImage.uvRect;
        Rect rect = rectTransform.rect;
        // A zero-width or zero-height range would divide by zero in the scale factors below.
        if (uv.width <= 0f || uv.height <= 0f || rect.width <= 0f || rect.height <= 0f) return;

        float width = Large ? 2.5f : 2f;
        float half = map.m_textureSize / 2;
        float size = map.m_textureSize;

        // Panel units per texture unit, on each axis. These differ once the panel is a rectangle
        // rather than a square.
        float sx = rect.width / uv.width;
        float sz = rect.height / uv.height;

        double now = Trail.Now;
        float day = Trail.DayLength;
        int maxDays = Plugin.MaxDays.Value;
        float opacity = Plugin.Opacity.Value;
        Color baseColour = trail.BaseColour;
        bool deaths = Plugin.MarkDeaths.Value;
        bool portals = Plugin.MarkPortals.Value;

        // The panel grown by one line width on each side, so a segment ending just past the edge
        // still draws its full thickness up to the edge.
        Rect reach = new Rect(rect.xMin - width, rect.yMin - width, rect.width + 2f * width, rect.height + 2f * width);

        _deaths.Clear();
        _deathAlpha.Clear();
        _portals.Clear();
        _portalAlpha.Clear();
        _quads = 0;
        Vector2 prev = default;
        bool havePrev = false;
        bool full = false;

        List<TrailPoint> points = trail.Points;
        for (int i = 0; i < points.Count; i++)
        {
            TrailPoint p = points[i];

            // World position to texture UV: divided by the map's pixel size, then shifted by half
            // the texture so the world origin lands at the texture's centre. With a 2048 texture
            // and 12 pixel size, X = 1200 gives (100 + 1024) / 2048, about 0.549.
            float u = (p.X / map.m_pixelSize + half) / size;
            float v = (p.Z / map.m_pixelSize + half) / size;
            // UV to panel position: the offset from the visible corner of the texture, scaled by
            // sx and sz.
            Vector2 here = new Vector2(rect.xMin + (u - uv.xMin) * sx, rect.yMin + (v - uv.yMin) * sz);

            double age = now - p.Time;
            float alpha = Fade(age, day, maxDays) * opacity;

            // Events are collected before the step test below, because collapsing close points could
            // otherwise drop the point that carries one.
            if (p.Has(TrailPoint.Death) && deaths && rect.Contains(here))
            {
                _deaths.Add(here);
                // Floored at half, so a marker stays readable even where the line itself has
                // faded.
                _deathAlpha.Add(Mathf.Max(alpha, 0.5f));
            }
            if (p.Has(TrailPoint.Portal) && portals && rect.Contains(here))
            {
                _portals.Add(here);
                _portalAlpha.Add(Mathf.Max(alpha, 0.5f));
            }

            // Drawing a restart would join places far apart; the gap says where one line ends and the
            // next begins.
            if (p.Has(TrailPoint.Start) || !havePrev)
            {
                prev = here;
                havePrev = true;
                continue;
            }

            // A point carrying an event is always drawn to. Everything else still meets MinStep, so a
            // resting player is not a knot.
            if ((p.Flags & (TrailPoint.Death | TrailPoint.Portal)) == 0 && (here - prev).sqrMagnitude < MinStep * MinStep && i < points.Count - 1)
            {
                continue;
            }

            Vector2 a = prev;
            Vector2 b = here;
            // prev moves before clipping, so a segment clipped away entirely still starts the next
            // one from the right place.
            prev = here;

            if (full || !Clip(ref a, ref b, reach))
            {
                continue;
            }

            Color colour = baseColour;
            colour.a = alpha;
            if (!AddSegment(vh, a, b, width, colour))
            {
                // The cap is reached; every later segment would be refused too, so the rest of the
                // loop only collects events.
                full = true;
            }
        }

        // Markers last, so they sit on top of the line, with a cap of their own so a full line
        // cannot crowd them out.
        _quads = 0;
        float markRadius = Large ? 5f : 3.5f;
        for (int i = 0; i < _portals.Count; i++)
        {
            Color c = PortalColour;
            c.a = _portalAlpha[i];
            Ring(vh, _portals[i], markRadius, width, c);
        }
        for (int i = 0; i < _deaths.Count; i++)
        {
            Color c = DeathColour;
            c.a = _deathAlpha[i];
            Cross(vh, _deaths[i], markRadius + 1f, width + 0.5f, c);
        }
    }

    /// <summary>Opaque today, fading toward faint at the set horizon.</summary>
    private static float Fade(double ageSeconds, float day, int maxDays)
    {
        // Negative ages, from points stamped after now, count as today rather than brightening
        // past full.
        float days = Mathf.Max(0f, (float)(ageSeconds / day));
        if (maxDays > 0)
        {
            // Not fully gone at the horizon: a faint line still says the path went on.
            return Mathf.Lerp(1f, 0.15f, days / maxDays);
        }

        // All time: a slow fade down to a floor, so old paths stay visible.
        return Mathf.Max(0.25f, 1f - days * 0.075f);
    }

    /// <summary>
    /// One segment as a quad, width across it, drawn with <see cref="VertexHelper.AddUIVertexQuad"/>.
    /// </summary>
    private bool AddSegment(VertexHelper vh, Vector2 a, Vector2 b, float width, Color colour)
    {
        Vector2 d = b - a;
        float len = d.magnitude;
        // A zero-length segment has no direction, and normalising it would divide by zero; it
        // counts as drawn.
        if (len < 0.0001f) return true;

        // The unit normal, scaled to half the width, puts the quad's long sides either side of the
        // segment.
        Vector2 n = new Vector2(-d.y, d.x) / len * (width * 0.5f);

        // A little past each end, so joins do not show a notch.
        Vector2 t = d / len * (width * 0.35f);

        return Quad(vh, a - t - n, a - t + n, b + t + n, b + t - n, colour);
    }

    /// <summary>
    /// Returns false once MaxQuads quads have gone into this build; _quads is reset at the start of
    /// each build and again before the markers.
    /// </summary>
    private bool Quad(VertexHelper vh, Vector2 v0, Vector2 v1, Vector2 v2, Vector2 v3, Color colour)
    {
        // Past the cap the rest is dropped. Say it once, so a player who notices the drop finds out why.
        if (_quads >= MaxQuads)
        {
            // _warned is never reset, so the message is logged at most once per graphic.
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogInfo("The thread is too busy to draw in full at this zoom. Zoom in for the rest.");
            }
            return false;
        }
        _quads++;

        Color32 c = colour;
        _quad[0] = Vertex(v0, c);
        _quad[1] = Vertex(v1, c);
        _quad[2] = Vertex(v2, c);
        _quad[3] = Vertex(v3, c);
        vh.AddUIVertexQuad(_quad);
        return true;
    }

    private static UIVertex Vertex(Vector2 pos, Color32 colour)
    {
        UIVertex v = UIVertex.simpleVert;
        v.position = pos;
        v.color = colour;
        return v;
    }

    /// <summary>A cross at the place something happened.</summary>
    private void Cross(VertexHelper vh, Vector2 at, float size, float width, Color colour)
    {
        // Two diagonals of half-length size times root two, making an X rather than a plus.
        Vector2 h = new Vector2(size, size);
        Vector2 d = new Vector2(size, -size);
        AddSegment(vh, at - h, at + h, width, colour);
        AddSegment(vh, at - d, at + d, width, colour);
    }

    /// <summary>A ring where a portal was used.</summary>
    private void Ring(VertexHelper vh, Vector2 at, float radius, float width, Color colour)
    {
        const int sides = 10;
        Vector2 prev = at + new Vector2(radius, 0f);
        // Runs to i = sides so the last segment returns to the starting point and closes the ring.
        for (int i = 1; i <= sides; i++)
        {
            float a = i * Mathf.PI * 2f / sides;
            Vector2 next = at + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius;
            AddSegment(vh, prev, next, width * 0.8f, colour);
            prev = next;
        }
    }

    /// <summary>Liang-Barsky. Needed because most of a whole-world trail lies outside the panel.</summary>
    private static bool Clip(ref Vector2 a, ref Vector2 b, Rect r)
    {
        float t0 = 0f;
        float t1 = 1f;
        float dx = b.x - a.x;
        float dy = b.y - a.y;

        // Each edge narrows the kept part [t0, t1] of the segment; when it becomes empty the
        // segment lies wholly outside.
        if (!ClipEdge(-dx, a.x - r.xMin, ref t0, ref t1)) return false;
        if (!ClipEdge(dx, r.xMax - a.x, ref t0, ref t1)) return false;
        if (!ClipEdge(-dy, a.y - r.yMin, ref t0, ref t1)) return false;
        if (!ClipEdge(dy, r.yMax - a.y, ref t0, ref t1)) return false;

        // Both ends are measured from the unclipped a, so b moves before a does.
        if (t1 < 1f) b = a + new Vector2(dx, dy) * t1;
        if (t0 > 0f) a = a + new Vector2(dx, dy) * t0;
        return true;
    }

    private static bool ClipEdge(float p, float q, ref float t0, ref float t1)
    {
        // A segment parallel to the edge is kept only if it lies on the inside of it.
        if (Mathf.Approximately(p, 0f)) return q >= 0f;

        float t = q / p;
        // p < 0 means the segment enters through this edge, so t can only raise t0; otherwise it
        // leaves, and t can only lower t1.
        if (p < 0f)
        {
            if (t > t1) return false;
            if (t > t0) t0 = t;
        }
        else
        {
            if (t < t0) return false;
            if (t < t1) t1 = t;
        }
        return true;
    }
}
