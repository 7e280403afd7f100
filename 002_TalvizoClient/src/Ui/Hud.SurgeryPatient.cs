/*
 * Shows the surgery readings card, tints the surgery tool buttons by what the player holds, and
 * runs the patient's own small status box. FillSurgeryReadings adds to _surgeryLines the id of
 * every row it finds odd and never removes one, so a row stays on the card after it returns to
 * normal. It also rebuilds _surgeryReadingsShown as a plain-text copy of the card.
 * ShowSurgeryPatient sets _patientBoxLeft to -1 for a live operation or to a countdown once it
 * ends. ProcessSurgery subtracts the frame delta from that countdown and hides the box when it
 * runs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Ui;

public partial class Hud
{
    private void FillSurgeryReadings(SurgeryReadings r)
    {
        // Each row holds an id, a heading, a value, a colour and whether it is odd. Pulse, pain
        // and temperature are always odd, so they show from the first call; the others show only
        // once non-zero or true. For bleeding, burns, frozen and cuts, 0 is good, 1 worrying and
        // more bad. Temperature arrives in tenths, so 384 prints as 38.4°.
        var rows = new List<(string Id, string HeadingX, string Body, Color Colour, bool Odd)>
        {
            ("pulse", "Pulse", SurgeryRules.PulseWord(r.Pulse),
                r.Pulse == 2 ? Good
                    : r.Pulse == 0 ? Bad : Worrying, true),
            ("bleeding", "Bleeding", SurgeryRules.LevelWord(r.Bleeding),
                r.Bleeding == 0 ? Good : r.Bleeding == 1 ? Worrying : Bad, r.Bleeding > 0),
            ("pain", "Pain", SurgeryRules.PainWord(r.Pain),
                r.Pain <= 1 ? Good : r.Pain == 2 ? Worrying : Bad, true),
            ("awake", "Awake", r.Awake >= 2 ? "Awake" : "Groggy",
                r.Awake >= 2 ? UiTheme.Ink : Good, r.Awake > 0),
            ("temperature", "Temperature", $"{r.Temperature / 10}.{r.Temperature % 10}°",
                TemperatureColour(r.Temperature), true),
            ("wound", "Wound", r.Dirty ? "Dirty" : "Clean", r.Dirty ? Worrying : Good, r.Dirty),
            ("bones", "Bones", r.Bones > 0 ? r.Bones + " broken" : "Set", r.Bones > 0 ? Bad : Good, r.Bones > 0),
            ("burns", "Burns", SurgeryRules.LevelWord(r.Burns),
                r.Burns == 0 ? Good : r.Burns == 1 ? Worrying : Bad, r.Burns > 0),
            ("frozen", "Frozen", SurgeryRules.LevelWord(r.Frozen),
                r.Frozen == 0 ? Good : r.Frozen == 1 ? Worrying : Bad, r.Frozen > 0),
            ("venom", "Venom", r.Venom ? "In the blood" : "Gone", r.Venom ? Bad : Good, r.Venom),
            ("hook", "Hook", r.Hook ? "Stuck in" : "Out", r.Hook ? Worrying : Good, r.Hook),
            ("stitches", "Stitches", r.Stitches + " of " + r.StitchesNeeded,
                r.Stitches >= r.StitchesNeeded ? Good : Worrying, r.StitchesNeeded > 0),
            ("cuts", "Cuts", r.Cuts > 0 ? r.Cuts + " open" : "Closed",
                r.Cuts == 0 ? Good : r.Cuts == 1 ? Worrying : Bad, r.Cuts > 0),
        };
        // Ids are only added here, never removed, which is what keeps a row on the card once it
        // has been odd.
        foreach (var row in rows)
        {
            if (row.Odd) _surgeryLines.Add(row.Id);
        }

        // Rebuild the Journal's readings card from every row that has ever
        // been out of the ordinary.
        foreach (var child in _surgeryReadings.GetChildren())
        {
            // QueueFree alone would leave the old labels in the container until the frame ends, so
            // removing them first lets the new labels lay out without them.
            _surgeryReadings.RemoveChild(child);
            child.QueueFree();
        }
        _surgeryReadingsShown.Clear();
        // Rows keep the list's fixed order, not the order they turned odd in. Each row adds a
        // heading label, then a value label, then a "Heading: Body" line to the text copy.
        foreach (var row in rows.Where(row => _surgeryLines.Contains(row.Id)))
        {
            var heading = new Label { Text = row.HeadingX, CustomMinimumSize = new Vector2(100, 0) };
            heading.AddThemeColorOverride("font_color", UiTheme.Muted);
            var body = new Label { Text = row.Body, CustomMinimumSize = new Vector2(150f, 0) };
            body.AddThemeColorOverride("font_color", row.Colour);
            _surgeryReadings.AddChild(heading);
            _surgeryReadings.AddChild(body);
            _surgeryReadingsShown.Add(row.HeadingX + ": " + row.Body);
        }
    }

    // Good within five tenths of a healthy 37.0, worrying up to 1.4 off,
    // bad beyond that.
    private static Color TemperatureColour(int tenths)
    {
        // For example, 384 is 14 tenths off and so worrying, 385 is 15 off and so bad, and 365 is
        // 5 off and so good.
        int off = Math.Abs(tenths - 370);
        if (off <= 5) return Good;
        return off <= 14 ? Worrying : Bad;
    }

    /// <summary>Tools dim rather than hide when the player holds none of them.</summary>
    private void RefreshSurgeryTools()
    {
        // With no tool slots built there is nothing to update.
        if (_surgeryTools.Count == 0) return;
        // With no inventory shown, every tool counts as held zero times.
        var totals = _shown?.Totals() ?? new Dictionary<string, int>();
        // With no surgery at all, the null outcome is not equal to None, so every tool button ends
        // up disabled.
        bool open = _surgery?.Outcome == SurgeryOutcome.None;
        bool practice = _surgery?.Practice == true;
        foreach (var slot in _surgeryTools)
        {
            int held = totals.GetValueOrDefault(slot.ItemId);
            // Practice hands you what you need — there's no inventory to check.
            bool has = practice || held > 0;
            slot.Count.Text = practice ? "free" : held > 0 ? held.ToString() : "0";
            // A tool can be clicked only while the operation is still open and the player has it,
            // or it is practice.
            slot.Button.Disabled = !open || !has;
            float alpha = has ? 1f : 0.35f;
            // An unheld tool's icon is tinted grey-blue at 35% opacity, and its name and count
            // fade to half.
            slot.Icon.Modulate = has ? Colors.White : new Color(0.55f, 0.55f, 0.6f, alpha);
            slot.Name.Modulate = new Color(1, 1, 1, has ? 1f : 0.5f);
            slot.Count.Modulate = new Color(1, 1, 1, has ? 1f : 0.5f);
            slot.Name.Text = _nameOf(slot.ItemId);
            slot.Button.TooltipText = _nameOf(slot.ItemId) + ": " + ToolBlurb(slot.Tool);
            // The sprite is fetched once, on the first refresh where assets exist and no texture
            // has been set.
            if (slot.Icon.Texture == null && _assets != null)
                slot.Icon.Texture = _assets.GetSprite(slot.ItemId);
        }
    }

    /// <summary>The patient's own small screen shows what the surgeon is doing.</summary>
    public void ShowSurgeryPatient(SurgeryPatientShown shown)
    {
        // For the colour, pulse 0 or pain 3 and above is bad even if the other reading is fine.
        // Pulse 2 with pain at most 1 is good, and everything between is worrying.
        _patientTitle.Text = shown.Surgeon + " is operating on you";
        _patientReadings.Text = "Pulse: " + SurgeryRules.PulseWord(shown.Pulse)
            + "   Pain: " + SurgeryRules.PainWord(shown.Pain);
        // The patient reads their own state at a glance.
        _patientReadings.AddThemeColorOverride("font_color",
            shown.Pulse == 0 || shown.Pain >= 3 ? Bad
                : shown.Pulse == 2 && shown.Pain <= 1 ? Good
                : Worrying);
        // Any outcome not listed, including None, adds no ending.
        string end = shown.Outcome switch
        {
            SurgeryOutcome.Saved => "  You're saved!",
            SurgeryOutcome.Lost => "  The operation failed.",
            SurgeryOutcome.GaveUp => "  Your surgeon gave up.",
            SurgeryOutcome.CalledOff => "  The operation was called off.",
            _ => "",
        };
        // Trim removes the ending's leading spaces when Result is empty, and an empty text hides
        // the result line.
        _patientResult.Text = (shown.Result + end).Trim();
        _patientResult.Visible = _patientResult.Text.Length > 0;
        _patientBox.Visible = true;
        // ResetSize shrinks the box back to fit shorter text than last time.
        _patientBox.ResetSize();
        // A live operation stays on screen; a finished one times out.
        _patientBoxLeft = shown.Outcome == SurgeryOutcome.None ? -1 : PatientBoxSecondsAfterEnd;
    }

    private void ProcessSurgery(double delta)
    {
        // -1 marks a live box and 0 one already hidden; in both cases the countdown is skipped.
        if (_patientBoxLeft <= 0) return;
        // The box is hidden on the first frame the remaining time reaches zero or below, and after
        // that the early return stops the count.
        if ((_patientBoxLeft -= delta) <= 0) _patientBox.Visible = false;
    }
}
