/*
 * Shows the title screen where the player types a world name or clicks a card, and drives one join
 * request at a time over the network client. _Ready builds the controls, subscribes to the
 * client's messages and requests the world list. After that, _Process asks for the list again
 * every few seconds and ends a join that gets no answer in time. OnJoin normalises the typed name,
 * locks the input, sets the shared _pending flag and sends the request. OnMessage then reacts to a
 * redirect, a fresh popular list or the join result, and a result clears _pending and either
 * raises Joined or shows the reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Client.Networking;
using Talvizo.Core.Protocol;
using Talvizo.Core.Items;
using Talvizo.Shared.Content;
using Talvizo.Core.World;

namespace Talvizo.Client.Ui;

/// <summary>
/// The title screen: type the name of a world to enter, or pick one from the
/// popular and recent lists.
/// </summary>
public partial class WorldSelectScreen : Control
{
    /// <summary>
    /// Offered as the only card whenever the server reports no popular worlds, and suggested in the
    /// empty-list text.
    /// </summary>
    public const string DefaultWorld = "START";

    /// <summary>
    /// Seconds between world list requests.
    /// </summary>
    private const double RefreshSeconds = 5;

    /// <summary>How long a join waits for the server's answer before giving up.</summary>
    public const double JoinAnswerSeconds = 10;

    private readonly NetClient _client;
    private readonly string _displayName;
    private readonly IReadOnlyList<string> _recent;
    private LineEdit _world = null!;
    private Button _join = null!;
    private Label _status = null!;
    private GridContainer _popularGrid = null!;
    private GridContainer _recentGrid = null!;
    private Label _popularEmpty = null!;
    /// <summary>
    /// True from a sent join until EndPending; while set, OnJoin ignores new joins and list
    /// refreshes are held back.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// Seconds the current join has waited, compared against JoinAnswerSeconds.
    /// </summary>
    private double _pendingFor;
    /// <summary>
    /// Countdown to the next list request, reset by RequestList.
    /// </summary>
    private double _refreshIn;

    /// <summary>Raised when the server accepts a join.</summary>
    public event Action<JoinWorldResult>? Joined;

    public event Action? LogOutRequested;

    public bool JoinPending => _pending;

    /// <summary>
    /// Chains to the main constructor with a null client, an empty display name and no recent
    /// worlds.
    /// </summary>
    public WorldSelectScreen() : this(null!, "", [])
    {
    }

    public WorldSelectScreen(NetClient client, string displayName, IReadOnlyList<string> recentWorlds)
    {
        _client = client;
        _displayName = displayName;
        _recent = recentWorlds;
    }

    /// <summary>The recent worlds this screen offers.</summary>
    public IReadOnlyList<string> RecentShown => _recent;

    /// <summary>
    /// Starts empty, so the first RebuildCards shows only the DefaultWorld fallback card.
    /// </summary>
    private IReadOnlyList<WorldListEntry> _popular = Array.Empty<WorldListEntry>();

    public IReadOnlyList<WorldListEntry> PopularShown => _popular;

    /// <summary>Enter this world, as if it had been typed and confirmed.</summary>
    public void JoinWorld(string name)
    {
        // Goes through the text field and OnJoin, so a clicked card gets the same normalisation
        // and pending guard as a typed name; _world exists only after _Ready.
        _world.Text = name;
        OnJoin();
    }

    public ClientSettings? Settings { get; init; }
    public NewsPanel? News { get; private set; }

    /// <summary>
    /// Show the patch notes — unprompted, only ones not seen before; on demand, all of
    /// them. Marks the build as seen once the notes are closed.
    /// </summary>
    public void ShowNews(bool all)
    {
        var feed = GameBuild.News;
        // Without settings, Since receives null.
        var shown = all ? feed.Recent : feed.Since(Settings?.NewsSeen);
        // Nothing to show, or a panel already open, means no second panel.
        if (shown.Count == 0 || News is not null)
            return;
        News = new NewsPanel(shown, feed.Version) { Name = "News" };
        // Clearing News lets the panel open again; the version is saved only when it differs, so
        // closing again does not write the settings twice.
        News.Closed += () =>
        {
            News = null;
            if (Settings is { } s && s.NewsSeen != feed.Version)
            {
                s.NewsSeen = feed.Version;
                s.Save();
            }
        };
        AddChild(News);
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = UiTheme.Get();
        AddChild(new TitleBackdrop());
        var panel = new MarginContainer();
        foreach (var side in new[] { "left", "right" })
            panel.AddThemeConstantOverride($"margin_{side}", 24);
        panel.AddThemeConstantOverride("margin_top", 16);
        panel.AddThemeConstantOverride("margin_bottom", 104);
        AddChild(panel);
        panel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var layout = new VBoxContainer();
        layout.AddThemeConstantOverride("separation", 10);
        panel.AddChild(layout);

        // "Welcome" grows to meet the buttons, so the name truncates late.
        var greeting = new HBoxContainer();
        var welcome = new Label { Text = $"Welcome, {_displayName}!", SizeFlagsHorizontal = SizeFlags.ExpandFill, VerticalAlignment = VerticalAlignment.Center };
        welcome.AddThemeFontSizeOverride("font_size", 18);
        welcome.AddThemeColorOverride("font_color", UiTheme.Accent);
        greeting.AddChild(welcome);
        // FocusMode None keeps clicks on these buttons from taking keyboard focus away from the
        // world name field.
        var newsButton = new Button { Text = "News", FocusMode = FocusModeEnum.None };
        newsButton.Pressed += () => ShowNews(all: true);
        greeting.AddChild(newsButton);
        var logOut = new Button { Text = "Log out", FocusMode = FocusModeEnum.None };
        logOut.Pressed += () => LogOutRequested?.Invoke();
        greeting.AddChild(logOut);
        layout.AddChild(greeting);

        var panelFrame = new PanelContainer();
        var entry = new HBoxContainer();
        entry.AddThemeConstantOverride("separation", 8);
        _world = new LineEdit { PlaceholderText = "Enter a world name", MaxLength = WorldNames.MaxLength, SizeFlagsHorizontal = SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 40) };
        _world.AddThemeFontSizeOverride("font_size", 22);
        _world.TextChanged += t =>
        {
            // Upper-cases and turns spaces into underscores as the player types, e.g. "my world"
            // becomes "MY_WORLD"; the caret column is saved and put back so the rewrite does not
            // move it.
            var spaces = t.ToUpperInvariant().Replace(' ', '_');
            if (spaces != t)
            {
                var caret = _world.CaretColumn;
                _world.Text = spaces;
                _world.CaretColumn = caret;
            }
        };
        // Pressing Enter in the field joins just like the Go! button.
        _world.TextSubmitted += _ => OnJoin();
        entry.AddChild(_world);
        _join = new Button { Text = "Go!", CustomMinimumSize = new Vector2(72, 40), FocusMode = FocusModeEnum.None };
        _join.AddThemeFontSizeOverride("font_size", 20);
        _join.Pressed += OnJoin;
        entry.AddChild(_join);
        panelFrame.AddChild(entry);
        layout.AddChild(panelFrame);

        _status = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        layout.AddChild(_status);

        var browse = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        var cards = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        cards.AddThemeConstantOverride("separation", 6);
        cards.AddChild(Heading("Popular now"));
        _popularEmpty = new Label { Text = $"Nobody's playing right now. {DefaultWorld} is a good place to begin!", Visible = false };
        cards.AddChild(_popularEmpty);
        _popularGrid = CardGrid();
        cards.AddChild(_popularGrid);
        // The recent section is built only when recent worlds exist; otherwise _recentGrid stays
        // null, which RebuildCards checks.
        if (_recent.Count > 0)
        {
            cards.AddChild(Heading("Your recent worlds"));
            _recentGrid = CardGrid();
            cards.AddChild(_recentGrid);
        }
        browse.AddChild(cards);
        layout.AddChild(browse);

        // Unsubscribed in _ExitTree, so a freed screen stops receiving server messages.
        _client.MessageReceived += OnMessage;

        // Deferred so the automatic join runs after _Ready has finished building the controls.
        if (JoinOnReady is { } joinOnReady)
            CallDeferred(MethodName.JoinNow, joinOnReady);

        RebuildCards();
        RequestList();
        AddChild(UiTheme.VersionTag());

        // Unprompted news is skipped when the screen is about to join a world straight away.
        if (JoinOnReady is null)
            Callable.From(() => ShowNews(all: false)).CallDeferred();

        _world.GrabFocus();
    }

    public override void _ExitTree() => _client.MessageReceived -= OnMessage;

    public override void _Process(double delta)
    {
        _refreshIn -= delta;
        // While a join is pending the countdown keeps falling below zero, so a list request goes
        // out on the first frame after the join ends.
        if (_refreshIn <= 0 && !_pending)
            RequestList();

        // _pendingFor only grows while pending; after JoinAnswerSeconds the input is unlocked with
        // a retry message.
        if (_pending && (_pendingFor += delta) >= JoinAnswerSeconds)
            EndPending("The server didn't answer. Try again.");
    }

    /// <summary>Show a line of text under the world name.</summary>
    public void ShowStatus(string text) => _status.Text = text;

    private void RequestList()
    {
        // The timer is reset even when not connected, so a disconnected screen retries every
        // RefreshSeconds.
        _refreshIn = RefreshSeconds;
        if (_client.State == NetClient.ConnectionState.Connected)
            _client.Send(new WorldListRequest());
    }

    private void RebuildCards()
    {
        // Old cards are queued for freeing before the new set is added.
        foreach (Node child in _popularGrid.GetChildren())
            child.QueueFree();

        // START is always offered: nobody should ever face an empty list.
        IReadOnlyList<WorldListEntry> shown =
            _popular.Count > 0 ? _popular : [new(DefaultWorld, 0)];
        // The "nobody playing" line appears together with the fallback START card.
        _popularEmpty.Visible = _popular.Count == 0;
        foreach (var popular in shown)
            _popularGrid.AddChild(Card(popular.Name, popular.Players));

        if (_recentGrid is null)
            return;
        foreach (Node child in _recentGrid.GetChildren())
            child.QueueFree();
        foreach (var name in _recent)
            _recentGrid.AddChild(Card(name, _popular.FirstOrDefault(p => p.Name == name).Players));
    }

    /// <summary>A button that enters the named world.</summary>
    private Button Card(string name, int players)
    {
        // Two lines, name then count: 1 gives "1 player", 0 gives "0 players".
        var card = new Button
        {
            Text = $"{name}\n{(players == 1 ? "1 player" : $"{players} players")}",
            CustomMinimumSize = new Vector2(132, 52),
            FocusMode = FocusModeEnum.None,
            ClipText = true,
            TooltipText = $"Enter {name}",
        };
        // Accent colour marks worlds that have players.
        if (players > 0)
            card.AddThemeColorOverride("font_color", UiTheme.Accent);
        card.Pressed += () => JoinWorld(name);
        return card;
    }

    private static GridContainer CardGrid()
    {
        // Six cards per row; a seventh starts a new row.
        var grid = new GridContainer { Columns = 6 };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 6);
        return grid;
    }

    private static Label Heading(string text)
    {
        var label = new Label { Text = text };
        label.AddThemeFontSizeOverride("font_size", 16);
        return label;
    }

    /// <summary>A world to enter as soon as the screen is ready.</summary>
    public string? JoinOnReady { get; set; }

    /// <summary>
    /// Same as JoinWorld; this is the method the deferred call in _Ready targets through
    /// MethodName.
    /// </summary>
    public void JoinNow(string name)
    {
        _world.Text = name;
        OnJoin();
    }

    private void OnJoin()
    {
        // A join already in flight swallows further attempts.
        if (_pending)
            return;
        // A null result means the name failed validation; the trimmed raw text is then checked so
        // an offensive name gets its own message.
        var name = WorldNames.Normalize(_world.Text);
        if (name is null)
        {
            _status.Text = NameFilter.IsOffensive(_world.Text.Trim())
                ? "That world name isn't allowed."
                : "World names are 2-24 letters, digits or _.";
            return;
        }
        // The inputs are locked until a result, a redirect or the timeout calls EndPending.
        _pending = true; // the reply decides what to do about it
        _pendingFor = 0;
        _join.Disabled = true;
        _world.Editable = false;
        _status.Text = "Entering " + name + "…";
        _client.Send(new JoinWorldRequest(name));
    }

    private void EndPending(string? status)
    {
        _pending = false;
        _join.Disabled = false;
        _world.Editable = true;
        // A null status leaves the current text in place.
        if (status is not null)
            _status.Text = status;
    }

    private void OnMessage(IServerMessage message)
    {
        // Redirected: enter the named world instead.
        if (message is WorldTransfer transfer)
        {
            // A redirect answers the pending join, then goes through the same normalisation and
            // pending guard as a typed name.
            EndPending(status: null);
            JoinNow(transfer.WorldName);
            return;
        }
        if (message is WorldList list)
        {
            // A new list replaces the popular entries and rebuilds both grids, so recent cards get
            // fresh player counts too.
            _popular = list.Worlds;
            RebuildCards();
            return;
        }
        // Any other message type is ignored here.
        if (message is not JoinWorldResult result)
            return;

        // Any join result ends the pending state before it is handled.
        EndPending(status: null);
        if (result.Status == JoinStatus.Ok)
        {
            // On success the result is passed to Joined subscribers; the screen itself does
            // nothing more.
            Joined?.Invoke(result);
            return;
        }

        // Each refusal maps to a message, and an unlisted status shows its enum name.
        _status.Text = result.Status switch
        {
            JoinStatus.InvalidName => "New world names are 2-24 letters or digits.",
            JoinStatus.WorldFull => "That world is full right now.",
            JoinStatus.WorldLimitReached => "The server can't load more worlds right now. Try an existing one.",
            JoinStatus.RateLimited => "You've created a lot of worlds recently. Try an existing one.",
            JoinStatus.NoEntry => "That world is closed to you.",
            JoinStatus.Busy => "Still entering a world. Try again in a moment.",
            _ => $"Couldn't enter the world ({result.Status}).",
        };
    }
}
