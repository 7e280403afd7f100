/*
 * Draws a case as a node-link diagram and reports which node the user clicks. ShowCase stores the
 * case and computes one screen position per node into _at, indexed like the case's node list, and
 * Layout reruns on resize so the positions follow the control's size. _Draw paints the links first
 * and the nodes over them from those positions, and _GuiInput hit-tests the same positions. Picked
 * is read only while drawing, so a change to it shows at the next redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Ui;

public partial class CaseWeb : Control
{
    private StaffCase? _case;
    /// <summary>
    /// Positions parallel to _case.Nodes by index; while the two lengths differ, _Draw paints only
    /// the frame.
    /// </summary>
    private Vector2[] _at = Array.Empty<Vector2>();
    /// <summary>
    /// Raised with the clicked node's Name, not its index.
    /// </summary>
    public event Action<string>? NodeClicked;
    public List<string>? Picked { get; set; }

    private static readonly Color Banned = new Color(0.89f, 0.29f, 0.29f);
    private static readonly Color Normal = new Color(0.53f, 0.53f, 0.5f);
    private static readonly Color Subject = new Color(0.94f, 0.62f, 0.15f);
    private static readonly Color HandOffColour = new Color(0.98f, 0.78f, 0.25f);
    private static readonly Color StaffColour = new Color(0.33f, 0.55f, 0.87f);
    private static readonly Color Line = new Color(0.55f, 0.56f, 0.6f);

    public void ShowCase(StaffCase found) { _case = found; Layout(); QueueRedraw(); }

    public override void _Notification(int what)
    {
        if (what == NotificationResized && _case != null) Layout();
    }

    /// <summary>
    /// Depth 0 is largest and every depth of 2 or more shares the smallest size; the same value
    /// sets the click radius and where hand-off arrows stop.
    /// </summary>
    private float Radius(int depth) => depth == 0 ? 20 : depth == 1 ? 16 : 13;

    /// <summary>
    /// Places nodes on concentric ellipses, one per depth, with depth 0 at the centre; ring d has
    /// semi-axes field * d / deepest, so the deepest ring reaches 40 px from the sides and 34 px
    /// from top and bottom. For example, an 800x600 control with deepest 2 has field (360, 266), so
    /// ring 1 has semi-axes (180, 133).
    /// </summary>
    private void Layout()
    {
        if (_case == null) return;
        Vector2 centre = Size / 2;
        Vector2 field = Size / 2 - new Vector2(40, 34);
        // At least 1, so a case holding only depth-0 nodes does not divide by zero below.
        int deepest = Math.Max(1, (int)_case.Nodes.Max(n => n.Depth));
        _at = new Vector2[_case.Nodes.Count];
        // Keeps each node's original index so that, after grouping by depth, the position still
        // lands in the matching slot.
        foreach (var ring in _case.Nodes.Select((n, i) => (n, i)).GroupBy(x => x.n.Depth))
        {
            List<(CaseNode n, int i)> members = ring.ToList();
            for (int k = 0; k < members.Count; k++)
            {
                if (ring.Key == 0)
                {
                    _at[members[k].i] = centre;
                    continue;
                }
                // Members spread evenly starting from the top (minus Pi/2), and each ring is
                // turned a further 0.45 rad per depth, which staggers neighbouring rings off
                // shared spokes.
                float angle = Mathf.Tau * k / members.Count - Mathf.Pi / 2
                    + ring.Key * 0.45f;
                Vector2 offset = field * ring.Key / deepest;
                _at[members[k].i] = centre + new Vector2(Mathf.Cos(angle) * offset.X,
                    Mathf.Sin(angle) * offset.Y);
            }
        }
        // Clamps every position 22 px inside the edges, just over the largest radius of 20, so
        // circles stay inside even when a small control squeezes the rings.
        for (int i = 0; i < _at.Length; i++)
            _at[i] = _at[i].Clamp(new Vector2(22, 22), Size - new Vector2(22, 22));
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.03f, 0.035f, 0.06f, 0.96f), true);
        DrawRect(new Rect2(Vector2.Zero, Size), UiTheme.Edge, false, 1);
        // Links are drawn before nodes so the circles cover the line ends.
        if (_case == null || _at.Length != _case.Nodes.Count) return;
        foreach (CaseLink link in _case.Links)
        {
            Vector2 from = _at[link.A];
            Vector2 to = _at[link.B];
            // A link turns red if either end is banned.
            Color colour = _case.Nodes[link.A].Banned || _case.Nodes[link.B].Banned
                ? Banned : Line;
            switch (link.Kind)
            {
                case CaseLinkKind.Computer:
                    DrawLine(from, to, colour, 2.5f, true);
                    break;
                case CaseLinkKind.HomeInternet:
                    DrawDashedLine(from, to, colour, 1.5f, 6, true, true);
                    break;
                case CaseLinkKind.HandOff:
                    // Passes the target's radius so the arrowhead stops just outside its circle.
                    DrawHandOff(from, to, Radius(_case.Nodes[link.B].Depth));
                    break;
            }
        }
        var font = ThemeDB.FallbackFont;
        for (int i = 0; i < _case.Nodes.Count; i++)
        {
            CaseNode node = _case.Nodes[i];
            float radius = Radius(node.Depth);
            // Depth 0 always takes the subject colour, even when banned; elsewhere banned outranks
            // staff.
            Color colour = node.Depth == 0 ? Subject
                : node.Banned ? Banned
                : node.Staff ? StaffColour : Normal;
            // The highlight is a filled disc 4 px larger drawn first, so it shows as a ring around
            // the node.
            if (Picked?.Contains(node.Name) == true)
                DrawCircle(_at[i], radius + 4, UiTheme.Accent);
            DrawCircle(_at[i], radius, colour.Darkened(0.35f));
            DrawArc(_at[i], radius, 0, Mathf.Tau, 32, colour, 2, true);
            // The green dot sits on the ring's upper right; 0.7 approximates cos 45°.
            if (node.Online)
                DrawCircle(_at[i] + new Vector2(radius * .7f, -radius * .7f), 4,
                    new Color(0.39f, 0.8f, 0.35f));
            // Black halo behind the white ink so the name reads over red rings
            // and lines.
            int size = node.Depth == 0 ? 14 : 12;
            // Centres the label horizontally under the circle, with the baseline one text size
            // plus 1 px below the ring.
            Vector2 at = _at[i] + new Vector2(
                -font.GetStringSize(node.Name, HorizontalAlignment.Left, -1, size).X / 2,
                radius + size + 1);
            DrawStringOutline(font, at, node.Name, HorizontalAlignment.Left, -1,
                size, 3, new Color(0, 0, 0, 1));
            DrawString(font, at, node.Name, HorizontalAlignment.Left, -1, size,
                UiTheme.Ink);
        }
    }

    // A bent, continuous stroke, not a dash: the hand-off is the one link work
    // is done along, and a river of dashes read as decoration.
    private void DrawHandOff(Vector2 from, Vector2 to, float targetRadius)
    {
        Vector2 mid = (from + to) / 2;
        // The curve is a quadratic Bezier whose control point sits off the midpoint, perpendicular
        // to the link, by 20% of its length capped at 26 px: a 100 px link bends 20 px, a 200 px
        // one 26.
        Vector2 bend = (to - from).Orthogonal().Normalized()
            * Math.Min(26, from.DistanceTo(to) * 0.2f);
        // 13 samples give 12 straight segments, t stepping by 1/12.
        var points = new Vector2[13];
        for (int i = 0; i < points.Length; i++)
        {
            float t = i / (float)(points.Length - 1);
            points[i] = (1 - t) * (1 - t) * from + 2 * (1 - t) * t * (mid + bend) + t * t * to;
        }
        DrawPolyline(points, HandOffColour, 2, true);
        // Control point to end is the curve's tangent at t = 1, so the arrowhead lines up with the
        // arriving stroke.
        Vector2 direction = (to - (mid + bend)).Normalized();
        // The tip rests 2 px outside the target circle; the triangle is 9 px long and 10 px wide.
        Vector2 tip = to - direction * (targetRadius + 2);
        DrawColoredPolygon(new[]
        {
            tip,
            tip - direction * 9 + direction.Orthogonal() * 5,
            tip - direction * 9 - direction.Orthogonal() * 5,
        }, HandOffColour);
    }

    public override void _GuiInput(InputEvent e)
    {
        if (e is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }
            || _case == null) return;
        // Checks nodes in index order and takes the first within its radius plus 6 px, so
        // overlapping nodes resolve to the lower index; AcceptEvent keeps the click from reaching
        // other controls.
        for (int i = 0; i < _at.Length; i++)
            if (_at[i].DistanceTo(((InputEventMouse)e).Position) <= Radius(_case.Nodes[i].Depth) + 6)
            {
                NodeClicked?.Invoke(_case.Nodes[i].Name);
                AcceptEvent();
                return;
            }
    }
}
