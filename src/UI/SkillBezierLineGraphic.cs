/*
 * Draws a skill-tree connector as a UI triangle strip along cubic Bezier curves. It uses either
 * the four single-curve point fields or the chain of curves in Route. SetState marks the mesh
 * dirty only when color, width or glow change. The mesh build then lays an optional wider, faint
 * glow strip under the main strip.
 */
using UnityEngine;
using UnityEngine.UI;

namespace AlreLio.UI;

public sealed class SkillBezierLineGraphic : MaskableGraphic {
    public readonly struct Curve {
        public readonly Vector2 Start, FirstControl, SecondControl, End;
        public Curve(Vector2 start, Vector2 firstControl, Vector2 secondControl, Vector2 end) {
            Start = start; FirstControl = firstControl; SecondControl = secondControl; End = end;
        }
    }
    /// <summary>
    /// When it is non-null and non-empty, this chain replaces the four point fields below.
    /// </summary>
    public Curve[] Route;
    public Vector2 StartPoint, ControlPoint1, ControlPoint2, EndPoint;
    public float Width = 2f;
    public float Glow;
    /// <summary>
    /// This is the number of samples per curve. Three curves give 72 segments and 73 vertex pairs.
    /// </summary>
    private const int Segments = 24;
    public void SetState(Color stateColor, float width, float glow) {
        // When nothing has changed, this returns early to avoid rebuilding the mesh each frame.
        if (color == stateColor && Width == width && Glow == glow) return;
        color = stateColor; Width = width; Glow = glow; SetVerticesDirty();
    }
    protected override void OnPopulateMesh(VertexHelper mesh) {
        mesh.Clear();
        if (Glow > 0.001f) {
            // At Glow 1, the halo has 16% of the line's alpha and is 7 units wider.
            Color soft = color; soft.a *= 0.16f * Glow;
            AddStrip(mesh, Width + 7f * Glow, soft);
        }
        AddStrip(mesh, Width, color);
    }
    private void AddStrip(VertexHelper mesh, float width, Color stripColor) {
        int first = mesh.currentVertCount;
        // A null or empty Route counts as one curve, the single-curve fallback that Point draws.
        int curveCount = Route != null && Route.Length > 0 ? Route.Length : 1;
        int count = Segments * curveCount;
        Vector2 previous = Point(0f);
        for (int i = 0; i <= count; i++) {
            float time = (float)i / count;
            Vector2 point = i == 0 ? previous : Point(time);
            Vector2 next = i == count ? point : Point((i + 1f) / count);
            // The tangent is a central difference at interior points and one-sided at the two
            // ends; a near-zero tangent falls back to pointing right.
            Vector2 direction = i == 0 ? next - point : i == count ? point - previous : next - previous;
            if (direction.sqrMagnitude < 0.0001f) direction = Vector2.right;
            direction.Normalize();
            Vector2 normal = new Vector2(-direction.y, direction.x) * (width * .5f);
            mesh.AddVert((Vector3)(point + normal), stripColor, Vector2.zero);
            mesh.AddVert((Vector3)(point - normal), stripColor, Vector2.zero);
            if (i > 0) {
                // Each step adds two triangles joining the previous vertex pair to this one.
                int start = first + i * 2;
                mesh.AddTriangle(start - 2, start, start - 1);
                mesh.AddTriangle(start, start + 1, start - 1);
            }
            previous = point;
        }
    }
    private Vector2 Point(float t) {
        var p0 = StartPoint; var p1 = ControlPoint1; var p2 = ControlPoint2; var p3 = EndPoint;
        if (Route != null && Route.Length > 0) {
            // Global t selects a curve and a local t. With three curves, t = 0.5 gives scaled 1.5,
            // so curve 1 with t 0.5; t = 1 is clamped to the last curve with t = 1.
            float scaled = t * Route.Length;
            int index = Mathf.Min(Route.Length - 1, Mathf.FloorToInt(scaled));
            t = scaled - index;
            var curve = Route[index]; p0 = curve.Start; p1 = curve.FirstControl; p2 = curve.SecondControl; p3 = curve.End;
        }
        float h = 1 - t; return h * h * h * p0 + 3 * h * h * t * p1 + 3 * h * t * t * p2 + t * t * t * p3;
    }
}
