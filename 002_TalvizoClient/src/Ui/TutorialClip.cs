/*
 * Animates a tiny looping scene for one of three lessons: a speech bubble answered by another,
 * text typed while a figure walks, or a list item being ticked. Play picks the lesson and its two
 * strings and sets the clock; _Process advances that clock while the control is visible and
 * requests a redraw each frame. _Draw derives every position and fade from the clock modulo a 3 s
 * loop.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Talvizo.Client.Ui;

/// <summary>One scene, drawn small: a miniature with the right gestured
/// motion teaches better than prose.</summary>
public partial class TutorialClip : Control
{
    public enum Kind { Bubble, Typing, List }
    private Kind _kind;
    private string _first = "", _second = "";
    /// <summary>
    /// Seconds since Play plus its offset; never wrapped, so the cursor blink reads it directly.
    /// </summary>
    private double _time;
    private const double Loop = 3.0;

    /// <summary>
    /// offset starts the clock mid-loop, which lets clips of the same kind run out of step.
    /// </summary>
    public void Play(Kind kind, string first, string second, double offset)
    {
        _kind = kind; _first = first; _second = second; _time = offset;
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // A hidden clip's clock stops rather than advancing.
        if (!IsVisibleInTree()) return;
        _time += delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        Font font = ThemeDB.FallbackFont;
        float w = Size.X, h = Size.Y;
        float at = (float)(_time % Loop);

        void Guy(float x, Color shirt)
        {
            // foot is the top of the head; the 14 px body then ends exactly at the road top, h -
            // 16.
            float foot = h - 16 - 22;
            DrawRect(new Rect2(x, foot + 8, 12, 14), shirt);
            DrawRect(new Rect2(x + 1, foot, 10, 9), new Color(0.93f, 0.76f, 0.6f));
            DrawRect(new Rect2(x + 7, foot + 3, 2, 2), new Color(0.1f, 0.1f, 0.12f));
        }

        void Bubble(Vector2 at, string text, Color back, Color ink, float alpha)
        {
            // alpha scales the background's own alpha but replaces the ink's.
            if (alpha <= 0 || text.Length == 0) return;
            Vector2 size = font.GetStringSize(text, HorizontalAlignment.Left, -1, 10);
            var rect = new Rect2(at, size + new Vector2(8, 4));
            DrawRect(rect, back with { A = back.A * alpha });
            DrawString(font, at + new Vector2(4, size.Y - 1), text, HorizontalAlignment.Left, -1, 10,
                ink with { A = alpha });
        }

        // Backdrop: sky, road, kerb. Flat colours, SNES-ish.
        DrawRect(new Rect2(0, 0, w, h), new Color(0.17f, 0.3f, 0.48f));
        DrawRect(new Rect2(0, h - 16, w, 16), new Color(0.42f, 0.29f, 0.17f));
        DrawRect(new Rect2(0, h - 16, w, 3), new Color(0.31f, 0.64f, 0.29f));

        switch (_kind)
        {
            case Kind.Bubble:
                Guy(28, new Color(0.88f, 0.63f, 0.31f));
                Bubble(new Vector2(10, 10), _first, Colors.White, new Color(0.13f, 0.13f, 0.13f),
                    Fade(at, 0.2f, (float)Loop - 0.2f));
                // The reply is right-aligned 14 px from the edge and drops 6 px into place over
                // the 0.25 s after 1.2 s: y is 28 at 1.2 s and 34 from 1.45 s on.
                Bubble(new Vector2(w - font.GetStringSize(_second, HorizontalAlignment.Left, -1, 10).X - 14, 34 - 6 * Math.Max(0, 1 - (at - 1.2f) * 4)),
                    _second, new Color(0.77f, 0.27f, 0.27f), Colors.White, Fade(at, 1.2f, (float)Loop - 0.2f));
                break;
            case Kind.Typing:
                // Triangle wave rising from 0 to 1 over the first 1.5 s and back, so the figure
                // walks from x = 8 to w - 28 and returns each loop.
                float speed = at < 1.5f ? at / 1.5f : 2 - at / 1.5f;
                Guy(8 + speed * (w - 36), new Color(0.48f, 0.69f, 0.88f));
                // Reveals the text over 1.8 s and then holds the full string; the cursor toggles
                // three times a second.
                int shown = (int)Math.Clamp(at / 1.8f * _first.Length, 0, _first.Length);
                string text = _first.Substring(0, shown) + (((int)(_time * 3) % 2 == 0) ? "_" : " ");
                Bubble(new Vector2(8, 8), text, new Color(0.05f, 0.07f, 0.13f), new Color(0.62f, 0.89f, 0.6f), 1);
                break;
            case Kind.List:
                Guy(w - 34, new Color(0.6f, 0.5f, 0.85f));
                Bubble(new Vector2(10, 10), _first, new Color(0.05f, 0.07f, 0.13f), UiTheme.Ink, 1);
                // The ticked item fades in from 1.0 s.
                Bubble(new Vector2(10, 32), "✓ " + _second, new Color(0.31f, 0.64f, 0.29f), Colors.White,
                    Fade(at, 1.0f, (float)Loop - 0.2f));
                break;
        }

        // 0 outside [from, to], with linear 0.2 s ramps at both ends and 1 between; Fade(0.3, 0.2,
        // 2.8) gives 0.5.
        float Fade(float t, float from, float to) =>
            t < from || t > to ? 0 : Math.Min(1, Math.Min((t - from) / 0.2f, (to - t) / 0.2f));
    }
}
