/*
 * Builds and drives three overlays on the play screen: the quest-path rows, the promotion screen
 * and the recycle dialog, plus read-only accessors for the reports panel. ShowPaths tears down and
 * rebuilds every path row on each call, and it keeps the state in _paths so the two-click Follow
 * button can redraw with it. BuildPromotion creates a hidden panel once; ShowPromotion fills it
 * from the PromotionFor table and HidePromotion clears it. The recycle flow goes from the button
 * to OpenRecycleDialog, which records the slot and item, and then to ConfirmRecycle, which checks
 * that slot again before raising RecycleRequested. The Build methods create the controls that the
 * Show, Open and Confirm methods write to, so they have to run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talvizo.Client.Presentation;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Shared.Content;
using Godot;

namespace Talvizo.Client.Ui;

/// <summary>
/// The play-screen overlay. All of it is presentation: it reads the mirrors and content, then raises events.
/// </summary>
public partial class Hud : CanvasLayer
{
    /// <summary>Rebuilds the quest-path rows from the latest state.</summary>
    public void ShowPaths(PathsState state)
    {
        // Kept so that the Follow handler below can call ShowPaths(_paths) again to redraw with
        // the same state.
        _paths = state;
        RefreshCustomize();

        // Key states off the active path; for the others, just say how close they are.
        var active = state.Paths.Where(p => p.Id == state.Active && p.Rank < QuestRules.Ranks).Select(p => p.Id).FirstOrDefault();
        // Every call rebuilds from scratch, so the old cards are freed and the text summary in
        // PathRowsShown is cleared at the same time.
        foreach (var child in _pathRows.GetChildren())
            child.QueueFree();
        PathRowsShown.Clear();
        var quests = GameBuild.Quests;
        foreach (var w in state.Paths)
        {
            var path = quests.Get(w.Id);
            // A path id with no matching content entry is skipped, so it gets no card and no
            // PathRowsShown entry.
            if (path is null) continue;
            var following = state.Active == path.Id;
            var mastered = w.Rank >= QuestRules.Ranks;
            // Ready needs a positive target that has been reached: Count 12 with Target 10 is
            // ready, while any Count with Target 0 never is.
            var ready = !mastered && w.Target > 0 && w.Count >= w.Target;
            var colour = PathColours.GetValueOrDefault(path.Id, UiTheme.Accent);

            var card = new PanelContainer();
            // The followed path's card gets a 2-pixel border in its own colour; every other card
            // gets a 1-pixel grey border.
            card.AddThemeStyleboxOverride("panel", UiTheme.Box(
                new Color(0.1f, 0.12f, 0.18f, 0.9f),
                following ? colour : new Color(0.3f, 0.33f, 0.42f),
                following ? 2 : 1, 8, 6));

            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 10);
            var icon = new TextureRect
            {
                Texture = _assets?.GetSprite(path.Icon),
                CustomMinimumSize = new Vector2(32f, 32f),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            };
            row.AddChild(icon);

            var body = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            body.AddThemeConstantOverride("separation", 2);
            // The maximum rank, QuestRules.Ranks, is used in several places in this method (active,
            // mastered, labels).
            var name = new Label { Text = $"{path.Name}   Rank {w.Rank}/{QuestRules.Ranks}{(following ? "   · following" : "")}" };
            name.AddThemeColorOverride("font_color", colour);
            body.AddChild(name);
            // The rank counts from 0, so a path at rank 0 shows "Quest 1" with the task from
            // TaskFor(0).
            var quest = mastered
                ? "Mastered! Its face scar is yours."
                : $"Quest {w.Rank + 1}: {path.TaskFor(w.Rank)}";
            body.AddChild(new Label { Text = quest });
            if (!mastered)
            {
                // MaxValue is at least 1, so a Target of 0 still gives a valid range. Value is
                // capped at Target, so overshooting (12 of 10) shows a full bar while the label
                // still reads 12 / 10.
                var bar = new ProgressBar
                {
                    MinValue = 0, MaxValue = Math.Max(1, w.Target), Value = Math.Min(w.Count, w.Target),
                    ShowPercentage = false, CustomMinimumSize = new Vector2(220f, 8f),
                };
                bar.AddThemeStyleboxOverride("fill", UiTheme.Box(colour, colour, 0, 3, 0));
                body.AddChild(bar);
                var progressLabel = new Label { Text = following
                    ? $"{w.Count:N0} / {w.Target:N0}"
                    : $"{w.Count:N0} / {w.Target:N0}  (counts while you follow it)" };
                progressLabel.AddThemeFontSizeOverride("font_size", 11);
                progressLabel.Modulate = new Color(1, 1, 1, 0.7f);
                body.AddChild(progressLabel);
            }
            row.AddChild(body);

            // Claim is offered only on the followed path. Ready implies Rank is below
            // QuestRules.Ranks, so Rewards is indexed by the current rank, and a rank-2 path shows
            // Rewards[2].
            if (ready && following)
            {
                var reward = quests.Rewards[w.Rank];
                var claim = new Button
                {
                    Text = $"Claim {reward.Gems:N0} gems + {reward.Laurels} Laurel{(reward.Laurels == 1 ? "" : "s")}",
                    FocusMode = Control.FocusModeEnum.None,
                    SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                };
                claim.AddThemeStyleboxOverride("normal", UiTheme.Box(
                    new Color(0.15f, 0.45f, 0.2f), new Color(0.5f, 0.95f, 0.5f), 2, 8, 4));
                // The claim event carries no id; it always refers to the followed path.
                claim.Pressed += () => PathClaimRequested?.Invoke();
                row.AddChild(claim);
            }
            else if (!following && !mastered && active is null)
            {
                // Following is two clicks: the choice is locked in, and a second click is better than
                // a dialog nobody reads.
                var id = path.Id;
                // _confirming holds the one path id waiting for its second click; this row shows
                // the warning text and orange box only if that id is its own.
                var waiting = _confirming == id;
                var follow = new Button
                {
                    Text = waiting ? "Sure? No switching!" : "Follow",
                    FocusMode = Control.FocusModeEnum.None,
                    SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                };
                if (waiting)
                {
                    follow.AddThemeStyleboxOverride("normal", UiTheme.Box(
                        new Color(0.45f, 0.3f, 0.1f), new Color(1f, 0.75f, 0.3f), 2, 8, 4));
                }
                // The first click marks this path and redraws, so its button turns into the
                // warning. A second click on the same path clears the mark and raises the follow
                // event. A click on another path moves the mark to that path instead.
                follow.Pressed += () =>
                {
                    if (_confirming == id)
                    {
                        _confirming = null;
                        PathFollowRequested?.Invoke(id);
                    }
                    else
                    {
                        _confirming = id;
                        ShowPaths(_paths);
                    }
                };
                row.AddChild(follow);
            }
            else if (!following && !mastered)
            {
                // Reached only when another unmastered path is being followed, so active is not
                // null. This is the same condition that writes "locked " into the summary line
                // below.
                row.AddChild(new Label
                {
                    Text = "Locked",
                    SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                    Modulate = new Color(1, 1, 1, 0.5f),
                });
            }
            card.AddChild(row);
            _pathRows.AddChild(card);
            // The summary line reads, in order, the name, rank/max, then "following", "claim" and
            // "locked" flags where they apply, then the quest text and count/target.
            PathRowsShown.Add($"{path.Name} {w.Rank}/{QuestRules.Ranks} " +
                (following ? "following " : "") + (ready ? "claim " : "") +
                (!following && !mastered && active is not null ? "locked " : "") +
                $"{quest} {w.Count}/{w.Target}");
        }
    }

    /// <summary>
    /// PromotionShown holds the role currently on screen, and HidePromotion sets it back to null.
    /// </summary>
    public bool PromotionVisible => _promotion.Visible;
    /// <summary>Where the "Got it" box currently is. The harness clicks it: a hard-coded position got
    /// stale every time the panel changed size.</summary>
    public Rect2 PromotionRect => _promotion.GetGlobalRect();
    public StaffRole? PromotionShown { get; private set; }

    /// <summary>What each job does, with the three tools SHOWN as they're done instead of listed.</summary>
    private static (string line, Tip[] tips, string postscript) PromotionFor(StaffRole role) => role switch
    {
        StaffRole.Helper => ("Keep the peace quietly. To everyone else, you're just a player.",
            new[]
            {
                new Tip(TutorialClip.Kind.Bubble, "spam spam spam", "Warning from staff",
                    "1 · Calm things down", "/warn name reason, or /mute name 5 (up to 10 minutes)."),
                new Tip(TutorialClip.Kind.Typing, "/kick griefer", "", "2 · Stop griefers",
                    "/kick sends them out of the world, /freeze holds them still."),
                new Tip(TutorialClip.Kind.List, "Reports (2)", "Closed #14", "3 · Sort reports",
                    "/reports, then /goreport 14 to go there and /closereport 14."),
            },
            "Keep it secret: don't tell people you're a Helper. Everything you do is logged. Type /help any time to see your tools."),
        StaffRole.Moderator => ("You look after the whole game now. Players see your name as staff.",
            new[]
            {
                new Tip(TutorialClip.Kind.List, "Case: Pip", "Same computer as banned Bob",
                    "1 · Find out who's who",
                    "/case, /alts, /history and /inv show who someone really is."),
                new Tip(TutorialClip.Kind.Typing, "/watch Pip", "", "2 · Keep an eye out",
                    "/watch tails a player quietly; /suspects lists possible ban evaders."),
                new Tip(TutorialClip.Kind.Bubble, "let me out!", "Jailed for 30 minutes",
                    "3 · Keep order", "/jail, /pull, /summon and /ghost, on anyone below you."),
            },
            "Everything you do is logged. Ask an admin for bans. Type /help any time to see your tools."),
        _ => ("Everything is in your hands now: bans, items and the team.",
            new[]
            {
                new Tip(TutorialClip.Kind.Typing, "/ban Zed 720 duping", "",
                    "1 · Ban", "/ban and /banpc (their computers too). /case first, to be sure."),
                new Tip(TutorialClip.Kind.List, "Give: Star Lock ×1", "Given, and logged",
                    "2 · Items", "/give and /take: every one is in the audit log."),
                new Tip(TutorialClip.Kind.Bubble, "can I help out?", "Bob is now a helper",
                    "3 · Build your team", "/role name helper, or /role name moderator."),
            },
            "Everything you do is logged. Type /help any time to see your tools."),
    };

    /// <summary>
    /// Built hidden and once. Its three tip cards fill _promotionClips, _promotionHeads and
    /// _promotionTexts at indexes 0 to 2, which ShowPromotion overwrites on each call. MouseFilter
    /// Stop keeps clicks on the panel from reaching the controls beneath it.
    /// </summary>
    private void BuildPromotion(Control root)
    {
        _promotion = new PanelContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Stop };
        _promotion.AddThemeStyleboxOverride("panel", MakeStyle(
            new Color(0.04f, 0.05f, 0.08f, 0.95f), UiTheme.Edge, 2));
        var margin = new MarginContainer();
        foreach (var side in new[] { "left", "top", "right", "bottom" })
            margin.AddThemeConstantOverride("margin_" + side, 14);
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 6);
        var heading = new Label
        {
            Text = "YOU'VE BEEN PROMOTED",
            HorizontalAlignment = HorizontalAlignment.Center,
            Modulate = new Color(1, 1, 1, 0.6f),
        };
        heading.AddThemeFontSizeOverride("font_size", 11);
        _promotionTitle = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        _promotionTitle.AddThemeFontSizeOverride("font_size", 22);
        _promotionTitle.AddThemeColorOverride("font_color", UiTheme.Accent);
        _promotionLine = new Label { HorizontalAlignment = HorizontalAlignment.Center };
        _promotionLine.AddThemeFontSizeOverride("font_size", 13);
        box.AddChild(heading);
        box.AddChild(_promotionTitle);
        box.AddChild(_promotionLine);

        // Three exact clips, side by side. Each plays at once (offset a little) so it reads as
        // "these are your three first steps" rather than a slideshow.
        var tips = new HBoxContainer();
        tips.AddThemeConstantOverride("separation", 10);
        // The number of cards is fixed at three. ShowPromotion reads tips[0] to tips[2], so each
        // role in PromotionFor has to supply at least three tips.
        for (var i = 0; i < 3; i++)
        {
            var card = new PanelContainer();
            card.AddThemeStyleboxOverride("panel", MakeStyle(
                new Color(0.1f, 0.12f, 0.2f, 1f), UiTheme.Edge, 1));
            var inner = new VBoxContainer();
            inner.AddThemeConstantOverride("separation", 4);
            _promotionClips[i] = new TutorialClip { CustomMinimumSize = new Vector2(200f, 92f) };
            _promotionHeads[i] = new Label();
            _promotionHeads[i].AddThemeFontSizeOverride("font_size", 13);
            _promotionTexts[i] = new Label
            {
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(200f, 0f),
            };
            _promotionTexts[i].AddThemeFontSizeOverride("font_size", 11);
            _promotionTexts[i].Modulate = new Color(1, 1, 1, 0.8f);
            inner.AddChild(_promotionClips[i]);
            inner.AddChild(_promotionHeads[i]);
            inner.AddChild(_promotionTexts[i]);
            var pad = new MarginContainer();
            foreach (var side in new[] { "left", "top", "right", "bottom" })
                pad.AddThemeConstantOverride("margin_" + side, 6);
            pad.AddChild(inner);
            card.AddChild(pad);
            tips.AddChild(card);
        }
        box.AddChild(tips);

        _promotionFooter = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(640f, 0f),
            Modulate = new Color(1, 1, 1, 0.65f),
        };
        _promotionFooter.AddThemeFontSizeOverride("font_size", 11);
        box.AddChild(_promotionFooter);
        var done = new Button
        {
            Text = "Got it",
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(120f, 0f),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
        };
        // Got it both hides the panel and clears PromotionShown.
        done.Pressed += HidePromotion;
        box.AddChild(done);
        margin.AddChild(box);
        _promotion.AddChild(margin);
        root.AddChild(_promotion);
        // Centred here at its empty size; ShowPromotion centres it again once it has content.
        _promotion.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    /// <summary>
    /// Shows the promotion screen for the new role, with the clips for the job's first tools.
    /// </summary>
    public void ShowPromotion(StaffRole role)
    {
        // Player has no promotion screen, and any panel already showing is left alone. Roles other
        // than Helper and Moderator get the last (admin) entry of PromotionFor.
        if (role == StaffRole.Player) return;
        var (line, tips, postscript) = PromotionFor(role);
        PromotionShown = role;
        // Only Admin takes "an", giving "You're an Admin now" and "You're a Helper now".
        _promotionTitle.Text = $"You're {(role == StaffRole.Admin ? "an" : "a")} {role} now";
        _promotionLine.Text = line;
        _promotionFooter.Text = postscript;
        for (var i = 0; i < 3; i++)
        {
            // The clips start with offsets of 0, 0.4 and 0.8, so the three play almost together
            // but not in lockstep.
            _promotionClips[i].Play(tips[i].Kind, tips[i].First, tips[i].Second, i * 0.4);
            _promotionHeads[i].Text = tips[i].Head;
            _promotionTexts[i].Text = tips[i].Text;
        }
        _promotion.Visible = true;
        // One frame later, once the clips have their real height.
        Callable.From(() => _promotion.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center))
            .CallDeferred();
    }

    public void HidePromotion()
    {
        _promotion.Visible = false;
        PromotionShown = null;
    }

    /// <summary>
    /// Raised with the slot index and the quantity to recycle, after ConfirmRecycle has checked
    /// both.
    /// </summary>
    public event Action<int, int> RecycleRequested;

    /// <summary>"No recycling" toggles, so the game must be able to ask before Recycle is offered.</summary>
    public Func<string, bool> CanRecycle { get; set; }

    public bool RecycleDialogVisible => _recycleDialog.Visible;
    /// <summary>
    /// Writes go through the SpinBox, so it keeps the value within its current MinValue and
    /// MaxValue.
    /// </summary>
    public int RecycleDialogQuantity
    {
        get => (int)_recycleAmount.Value;
        set => _recycleAmount.Value = value;
    }

    /// <summary>One inventory slot, destroyed on demand.</summary>
    private void BuildRecycleButton(Container buttons)
    {
        // Opens the dialog; that method itself checks that an inventory slot is picked and that
        // the item may be recycled.
        _recycleButton = new Button { Text = "Recycle", FocusMode = Control.FocusModeEnum.None,
            TooltipText = "Recycle the item you picked: it's gone for good" };
        _recycleButton.AddThemeFontSizeOverride("font_size", 11);
        _recycleButton.AddThemeColorOverride("font_color", new Color(1f, 0.78f, 0.72f));
        _recycleButton.Pressed += OpenRecycleDialog;
        buttons.AddChild(_recycleButton);
    }

    private void BuildRecycleDialog(Control root)
    {
        // The title label is found by the name "Title" under the panel. owned is false because
        // nodes created in code have no owner and would not be found otherwise.
        _recycleDialog = MakePanel("Recycle", out var content, CloseRecycleDialog);
        _recycleTitle = (Label)_recycleDialog.FindChild("Title", true, false);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        _recycleIcon = new TextureRect { CustomMinimumSize = new Vector2(32f, 32f),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered };
        row.AddChild(_recycleIcon);
        row.AddChild(new Label { Text = "How many?" });
        // A MaxValue of 200 only holds until the first open; OpenRecycleDialog resets it to the
        // picked stack's size each time.
        _recycleAmount = new SpinBox { MinValue = 1, MaxValue = 200, Step = 1,
            CustomMinimumSize = new Vector2(90f, 0f) };
        // Pressing Enter in the box confirms, not just the button.
        _recycleAmount.GetLineEdit().TextSubmitted += _ => ConfirmRecycle();
        // The button says exactly what Recycle will do, as the number changes.
        _recycleAmount.ValueChanged += v => _recycleConfirm.Text = $"Recycle {(int)v}";
        row.AddChild(_recycleAmount);
        content.AddChild(row);
        var warning = new Label { Text = "Recycled items are gone for good." };
        warning.AddThemeColorOverride("font_color", new Color(1f, 0.67f, 0.59f));
        content.AddChild(warning);
        var buttons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        buttons.AddThemeConstantOverride("separation", 8);
        var cancel = new Button { Text = "Cancel", FocusMode = Control.FocusModeEnum.None };
        cancel.Pressed += CloseRecycleDialog;
        _recycleConfirm = new Button { Text = "Recycle", FocusMode = Control.FocusModeEnum.None };
        _recycleConfirm.AddThemeColorOverride("font_color", new Color(1f, 0.85f, 0.8f));
        _recycleConfirm.Pressed += ConfirmRecycle;
        buttons.AddChild(cancel);
        buttons.AddChild(_recycleConfirm);
        content.AddChild(buttons);
        root.AddChild(_recycleDialog);
        _recycleDialog.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
    }

    public void OpenRecycleDialog()
    {
        // Needs a selected slot that currently holds a stack; an empty slot or no selection only
        // shows a hint.
        if (DropSlot() is not int slot || _shown?[slot] is not ItemStack stack)
        {
            Flash("Click an item in your inventory first, then Recycle.");
            return;
        }
        // With no CanRecycle set, everything may be recycled; only an explicit false blocks the
        // item.
        if (CanRecycle?.Invoke(stack.ItemId) == false)
        {
            Flash($"{_nameOf(stack.ItemId)} can't be recycled.");
            return;
        }
        // The slot and item id are remembered so ConfirmRecycle can tell whether the slot still
        // holds the same item.
        _recycleSlot = slot;
        _recycleItem = stack.ItemId;
        _recycleTitle.Text = $"Recycle {_nameOf(stack.ItemId)}";
        _recycleIcon.Texture = _assets?.GetSprite(stack.ItemId);
        // The range runs from 1 to the stack size and starts at all of it: a stack of 37 opens at
        // 37, within 1 to 37.
        _recycleAmount.MaxValue = stack.Quantity;
        _recycleAmount.Value = stack.Quantity;
        _recycleConfirm.Text = $"Recycle {stack.Quantity}";
        _recycleDialog.Visible = true;
        // Focus goes to the text box, so the player can type a number and press Enter straight
        // away.
        _recycleAmount.GetLineEdit().GrabFocus();
    }

    public void ConfirmRecycle()
    {
        // Enter in the box can still arrive after the dialog has closed; a hidden dialog does
        // nothing.
        if (!_recycleDialog.Visible) return;
        // Reads the raw text as well, so a number typed but not yet applied to Value still counts.
        // Text that is not a number leaves Value as it was.
        if (int.TryParse(_recycleAmount.GetLineEdit().Text.Trim(), out var typed))
            _recycleAmount.Value = typed;     // the box applies MaxValue on its own
        // The stack may have changed while the dialog was open. A different item in the slot
        // aborts, and the amount is limited to what is there now: a dialog opened at 37, with the
        // stack now at 20, recycles 20.
        if (_recycleSlot >= 0 && _shown?[_recycleSlot] is { } live && live.ItemId == _recycleItem)
            RecycleRequested?.Invoke(_recycleSlot, Math.Clamp((int)_recycleAmount.Value, 1, live.Quantity));
        else
            Flash("That item moved: try again.");
        // The dialog closes whether the request was sent or not.
        CloseRecycleDialog();
    }

    public void CloseRecycleDialog()
    {
        _recycleDialog.Visible = false;
        // Without this the hidden box would keep keyboard focus.
        _recycleAmount.GetLineEdit().ReleaseFocus();
    }

    /// <summary>
    /// Read-only views of the reports panel; ReportChosen exposes the backing field and is null
    /// when it is unset.
    /// </summary>
    public bool ReportsVisible => _reportsPanel.Visible;
    /// <summary>The panel's rectangle on screen, so the harness clicks a row instead of guessing at one.</summary>
    public Rect2 ReportsRect => _reportsPanel.GetGlobalRect();
    public uint? ReportChosen => _reportChosen;
}
