using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Client.Presentation;
using Talvizo.Core.Auth;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Ui;

/// <summary>
/// Everything drawn over the game: the chat box and the hotbar.
/// </summary>
public partial class Hud : CanvasLayer
{
	/// <summary>What your level chip shows, or "" when it is hidden.</summary>
	public string OwnLevelShown
	{
		get
		{
			var label = OwnLevel;
			return label is null ? "" : $"{label.Text} {XpShown}";
		}
	}

	/// <summary>The chip that belongs on the own-character panel, when it is showing.</summary>
	private Label? OwnLevel =>
		_ownLevelRow is { Visible: true } && _playerPanel.Visible ? _playerLevel : null;

	/// <summary>The level and profile lines on the player panel, or "" when it is closed.</summary>
	public string PlayerProfileShown =>
		_playerPanel.Visible ? (_playerLevel.Text + "\n" + _playerProfile.Text).Trim() : "";

	/// <summary>Raised when the player asks for their friends. The game sends the request.</summary>
	public event Action? FriendsListRequested;

	public event Action<bool>? LocationSharingChanged;

	public event Action<string>? JoinFriendRequested;

	public FriendsList? Friends => _friends;
	public bool FriendsPanelVisible => _friendsPanel.Visible;
	public bool PlayerPanelVisible => _playerPanel.Visible;
	public Rect2 PlayerPanelRect => _playerPanel.GetGlobalRect();

	/// <summary>Close the player panel.</summary>
	public void HidePlayerPanel()
	{
		// Clearing the wait flag keeps a pending timer or profile reply from reopening the panel
		// after it was closed.
		_selfPanelWaiting = false;
		_playerPanel.Visible = false;
	}

	/// <summary>The player whose panel is showing, or <c>null</c> when closed.</summary>
	public string? PlayerPanelName => _playerPanel.Visible ? _playerShown : null;

	/// <summary>The buttons on the panel, as their text — a test's view of it.</summary>
	public IReadOnlyList<string> PlayerPanelActions =>
		_playerActions.GetChildren(false).OfType<Button>().Select(b => b.Text).ToList();

	/// <summary>Who the client believes you are — set before any panels are built.</summary>
	public StaffRole OwnRole { get; set; }

	private void BuildFriends(Control corner, Control root)
	{
		corner.AddChild(IconButton("hud.friends", "Friends (F)", ToggleFriends));

		_friendsPanel = MakePanel("Friends", out var box, () => _friendsPanel.Visible = false);
		_shareLocation = new CheckBox { Text = "Show my location to friends", ButtonPressed = true, FocusMode = Control.FocusModeEnum.None };
		// Changes made by the player are passed on; changes made by ShowFriends itself are not.
		_shareLocation.Toggled += on => { if (!_refreshingFriends) LocationSharingChanged?.Invoke(on); };
		box.AddChild(_shareLocation);
		var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(360, 260), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		_friendRows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		scroll.AddChild(_friendRows);
		box.AddChild(scroll);
		box.AddChild(new Label { Text = "Wrench a player to add them as a friend.", Modulate = new Color(1, 1, 1, 0.7f) });
		root.AddChild(_friendsPanel);
		_friendsPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);

		_playerPanel = MakePanel("Player", out var playerBox, () => _playerPanel.Visible = false);
		_playerTitle = (Label)_playerPanel.FindChild("Title", recursive: true, owned: false)!;
		_playerRole = new Label();
		playerBox.AddChild(_playerRole);
		var levels = new HBoxContainer();
		levels.AddThemeConstantOverride("separation", 8);
		_playerLevel = new Label { Modulate = new Color(0.86f, 0.90f, 1f) };
		levels.AddChild(_playerLevel);
		_ownLevelRow = new HBoxContainer { Visible = false };
		_ownLevelRow.AddThemeConstantOverride("separation", 6);
		_ownLevelRow.AddChild(_levelBar);
		_ownLevelRow.AddChild(_xpLabel);
		levels.AddChild(_ownLevelRow);
		playerBox.AddChild(levels);
		_playerProfile = new Label { Modulate = new Color(0.86f, 0.90f, 1f) };
		playerBox.AddChild(_playerProfile);
		BuildAccessOffers(playerBox);
		_yourProfile = new VBoxContainer { Visible = false };
		_yourProfile.AddThemeConstantOverride("separation", 2);
		playerBox.AddChild(_yourProfile);
		_playerActions = new VBoxContainer();
		playerBox.AddChild(_playerActions);
		root.AddChild(_playerPanel);
		_playerPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
	}

	public void ToggleFriends()
	{
		var open = !_friendsPanel.Visible;
		HideStore();
		HideLock();
		HideErrands();
		_playerPanel.Visible = false;
		_friendsPanel.Visible = open;
		// Asks the server for the list every time the panel opens, never when it closes.
		if (open) FriendsListRequested?.Invoke();  // fresh, every time it opens
	}

	/// <summary>Turn the social panels off, without disturbing the rest.</summary>
	private void HideSocial()
	{
		_friendsPanel.Visible = false;
		_playerPanel.Visible = false;
	}

	/// <summary>
	/// Join a friend by name: if their list is at hand use it, otherwise ask for it.
	/// Acting on the cached list when the player has been on it a while could carry
	/// them to someone who left or went offline.
	/// </summary>
	private void JoinFriend(string name)
	{
		// A list fetched under 1.5 seconds ago is used as is; anything older is fetched again and
		// the join happens when it arrives in ShowFriends.
		if (Time.GetTicksMsec() - _friendsAtMs < 1500) { JoinFriendNow(name); return; }
		_joinFriendNext = name;
		FriendsListRequested?.Invoke();
	}

	private void JoinFriendNow(string name)
	{
		var entry = _friends?.Entries.Where(f => f.Kind == FriendKind.Friend &&
			string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
		// Only an online friend with a non-empty world can be joined; anything else, including a
		// name not on the list, ends in the flash message.
		if (entry is { Count: > 0 } && entry[0].Online && entry[0].World.Length > 0)
		{ JoinFriendRequested?.Invoke(entry[0].World); return; }
		Flash($"{name} isn't in a world you can join right now.");
	}

	public void ShowFriends(FriendsList list)
	{
		_friends = list;
		_friendsAtMs = Time.GetTicksMsec();
		// The pending join is cleared before acting, so a later list cannot trigger the same join
		// twice.
		if (_joinFriendNext is { } pending) { _joinFriendNext = null; JoinFriendNow(pending); }
		// Setting the checkbox fires Toggled; the flag keeps a server-driven refresh from being
		// echoed back as a change the player made.
		_refreshingFriends = true;
		_shareLocation.ButtonPressed = list.ShareMine;
		_refreshingFriends = false;
		// QueueFree removes the old rows at the end of the frame, so for the rest of this frame
		// they still sit beside the new ones.
		foreach (Node child in _friendRows.GetChildren(false)) child.QueueFree();

		void Heading(string text)
		{
			var h = new Label { Text = text }; h.AddThemeColorOverride("font_color", UiTheme.Accent);
			_friendRows.AddChild(h);
		}

		// Requests come first — they are waiting on you.
		var requests = list.Entries.Where(e => e.Kind == FriendKind.Incoming).ToList();
		if (requests.Count > 0)
		{
			Heading("Friend requests");
			foreach (var e in requests)
				_friendRows.AddChild(Row(e.Name, "wants to be friends", e.Role,
					("Accept", () => FriendResponded?.Invoke(e.Name, true)),
					("Decline", () => FriendResponded?.Invoke(e.Name, false))));
		}

		var friends = list.Entries.Where(e => e.Kind == FriendKind.Friend)
			.OrderByDescending(f => f.Online).ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
		Heading(friends.Count == 0 ? "No friends yet"
			: $"Friends ({friends.Count(f => f.Online)} online)");
		foreach (var e in friends)
		{
			var status = e.Online
				? (e.World.Length > 0 ? "in " + e.World
					: e.Hidden ? "online (location hidden)" : "choosing a world")
				: LastOnline(e.SeenMinutesAgo);

			// Only offer Join when there is somewhere to go.
			var buttons = new List<(string Text, Action Do)>();
			// Join depends only on a non-empty world, and JoinFriendNow checks again that the
			// friend is online.
			if (e.World.Length > 0)
				buttons.Add(("Join", () => JoinFriend(e.Name)));
			if (e.Online)
				buttons.Add(("Message", () => StartMessage(e.Name)));
			buttons.Add(("Remove", () => FriendRemoved?.Invoke(e.Name)));

			_friendRows.AddChild(Row(e.Name, status, e.Role, buttons.ToArray()));
		}

		var asked = list.Entries.Where(e => e.Kind == FriendKind.Outgoing).ToList();
		if (asked.Count > 0)
		{
			Heading("Waiting for them to accept");
			foreach (var e in asked)
				_friendRows.AddChild(Row(e.Name, "request sent", e.Role,
					("Cancel", () => FriendRemoved?.Invoke(e.Name))));
		}
		// Rebuilds an open player panel so its friend actions match the new list, such as Accept
		// turning into Message.
		if (_playerShown is { } shown && _playerPanel.Visible) ShowPlayerPanel(shown, _playerShownRole, _playerIsSelf, _playerOwnsWorld);
	}

	/// <summary>How long a friend has been away, as plain words. 0 means just now.</summary>
	public static string LastOnline(uint minutesAgo)
	{
		// Branch order matters: uint.MaxValue is at least 2880, so it has to be tested before the
		// days case. 90 minutes gives "1 h ago", 2879 gives "47 h ago", 4320 gives "3 days ago".
		var when = minutesAgo == 0 ? "offline, last online just now"
			: minutesAgo < 60 ? $"offline, last online {minutesAgo} min ago"
			: minutesAgo < 2880 ? $"offline, last online {minutesAgo / 60} h ago"
			: minutesAgo == uint.MaxValue ? "offline"  // a server that never heard
			: $"offline, last online {minutesAgo / 1440} days ago";
		return when;
	}

	private Control Row(string name, string status, StaffRole role, params (string Text, Action Do)[] buttons)
	{
		var row = new HBoxContainer();
		row.AddThemeConstantOverride("separation", 6);
		var tag = new Label { Text = PlayerAvatar.NameText(name, role), CustomMinimumSize = new Vector2(110, 0) };
		tag.AddThemeColorOverride("font_color", PlayerAvatar.NameColor(role));
		row.AddChild(tag);
		var state = new Label
		{
			Text = status,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			ClipText = true,
			TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
			TooltipText = status,
			MouseFilter = Control.MouseFilterEnum.Pass,
		};
		state.AddThemeFontSizeOverride("font_size", 11);
		state.AddThemeColorOverride("font_color",
			status.StartsWith("in ") ? WornColor : new Color(0.72f, 0.75f, 0.84f));
		row.AddChild(state);
		foreach (var (text, action) in buttons)
		{
			var b = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
			b.Pressed += action;
			row.AddChild(b);
		}
		return row;
	}

	/// <summary>The world owner's buttons on the panel, as their text.</summary>
	public IReadOnlyList<string> OwnerButtonsShown =>
		_playerActions.GetChildren(false).OfType<Button>()
			.Where(b => b.HasMeta("owner") && !b.IsQueuedForDeletion())
			.Select(b => b.Text).ToList();

	public void ShowYourProfile(YourProfile p)
	{
		void Heading(string text)
		{
			var heading = new Label { Text = text };
			heading.AddThemeColorOverride("font_color", UiTheme.Accent);
			_yourProfile.AddChild(heading);
		}

		// The profile only lands on the panel while it is open or held back for the owner, and
		// only when the panel is the owner's own; a reply arriving after they moved on to someone
		// else is dropped.
		if (!_playerPanel.Visible && !_selfPanelWaiting || !_playerIsSelf) return;  // a moment late is not theirs

		foreach (Node child in _yourProfile.GetChildren(false)) child.QueueFree();

		// Your numbers, read as a wrench sees them — only you.
		Heading("Your stats");
		var stats = new List<string>();
		var grid = new GridContainer { Columns = 2 };
		grid.AddThemeConstantOverride("h_separation", 16);
		// Stats whose index is past the end of the totals list are skipped, so a shorter list
		// shows fewer rows without failing.
		foreach (var at in StatOrder)
			if (at < p.Totals.Count)
			{
				grid.AddChild(new Label { Text = StatNames[at] });
				var value = new Label { Text = p.Totals[at].ToString("N0"), HorizontalAlignment = HorizontalAlignment.Right };
				value.AddThemeColorOverride("font_color", WornColor);
				grid.AddChild(value);
				stats.Add($"{StatNames[at]}: {p.Totals[at]:N0}");
			}
		_yourProfile.AddChild(grid);
		YourStatsShown = stats;
		YourWorldsShown = p.Worlds.ToList();
		AddMyWorldsButton(p);

		// The caveat, plainly.
		var note = new Label { Text = "Only you can see this." };
		note.AddThemeFontSizeOverride("font_size", 11);
		note.AddThemeColorOverride("font_color", new Color(0.72f, 0.75f, 0.84f));
		// The achievements button goes in before the note, so the note sits last.
		AddAchievementsButton(p);
		_yourProfile.AddChild(note);
		// Opens the own panel if it was still being held back.
		ShowWaitingSelfPanel();
	}

	public void ShowProfile(ProfileInfo p)
	{
		// Matches by name ignoring case, the same way the panel was opened, so a reply for an
		// earlier pick cannot overwrite the current one.
		if (!_playerPanel.Visible && !_selfPanelWaiting || !string.Equals(_playerShown, p.Name, StringComparison.OrdinalIgnoreCase)) return;  // they clicked another since
		var hours = p.MinutesPlayed / 60.0;
		// Under an hour shows whole minutes; 90 minutes reads "1.5 hours", 125 reads "2.1 hours".
		var played = p.MinutesPlayed >= 60 ? $"{hours:0.#} hours" : $"{p.MinutesPlayed} min";
		// On your own panel the level shown is the client's own Level rather than the profile's,
		// so it agrees with the XP bar beside it.
		_playerLevel.Text = $"Level {(_ownLevelRow.Visible ? Level : p.Level)}";
		_playerProfile.Text = $"Joined {p.JoinedOn}\n{played} played";
	}

	public void ShowPlayerPanel(string name, Talvizo.Core.Auth.StaffRole role,
		bool self = false, bool ownsWorld = false)
	{
		// The panel counts as switching when it is closed or names a different player, ignoring
		// case; only then is the previous player's profile text and private stats wiped.
		bool switchingPlayers = !_playerPanel.Visible ||
			!string.Equals(_playerShown, name, StringComparison.OrdinalIgnoreCase);
		if (switchingPlayers)   // another player's numbers are not theirs to read
		{
			_playerProfile.Text = "…";
			foreach (Node child in _yourProfile.GetChildren(false)) child.QueueFree();
		}
		_playerIsSelf = self;
		// Private stats and the level bar are shown only on your own panel.
		_yourProfile.Visible = self;   // own numbers, visible to you alone
		_ownLevelRow.Visible = self;
		RefreshAccessOffers();
		HideStore();
		HideLock();
		HideErrands();
		_friendsPanel.Visible = false;
		_playerShown = name;
		_playerShownRole = role;
		_playerOwnsWorld = ownsWorld;
		_playerTitle.Text = PlayerAvatar.NameText(name, role);
		_playerTitle.AddThemeColorOverride("font_color", PlayerAvatar.NameColor(role));
		switch (role)
		{
			case StaffRole.Moderator: _playerRole.Text = "Moderator"; break;
			case StaffRole.Admin: _playerRole.Text = "Admin"; break;
			default: _playerRole.Text = "Player"; break;
		}
		foreach (Node child in _playerActions.GetChildren(false)) child.QueueFree();
		// The first case-insensitive name match decides which friend action is offered; a name not
		// on the list gets Add friend.
		var entry = _friends?.Entries.Where(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))
			.Select(e => (WireFriend?)e).FirstOrDefault();
		switch (entry?.Kind)
		{
			case FriendKind.Friend:
				AddAction("Message", () => StartMessage(name));
				AddAction("Remove friend", () => FriendRemoved?.Invoke(name));
				break;
			case FriendKind.Incoming:
				AddAction("Accept friend request", () => FriendResponded?.Invoke(name, true));
				break;
			case FriendKind.Outgoing:
				AddAction("Cancel friend request", () => FriendRemoved?.Invoke(name));
				break;
			default:
				AddAction("Add friend", () => FriendRequested?.Invoke(name));
				break;
		}
		AddAction("Trade", () => AskTrade(name));

		// Wrenching a visitor out of your world — only its owner can, and only plain players.
		// Checked against nothing: the server decides, and says no when it should.
		if (ownsWorld && !self && role == StaffRole.Player)
		{
			AddDangerAction("Kick (1 hour)", StaffCommand.Kick, DangerColour);
			AddDangerAction("Kill", StaffCommand.Kill, DangerColour);
			AddDangerAction("Pull", StaffCommand.Pull, PullColour);
		}

		if (self)
		{
			// Your own panel throws away the friend and trade buttons added above and keeps only
			// the self actions.
			foreach (Node child in _playerActions.GetChildren(false)) child.QueueFree();
			AddAction("Paths", () => ShowPathsPanel());
			AddAction("Customize", ShowCustomizePanel);
			AddAction("Journal", () => ToggleJournal());
		}
		// Staff may act on anyone below them. The server decides; this panel only offers.
		else if (OwnRole >= StaffRole.Moderator && StaffRules.Outranks(OwnRole, role))
		{
			AddStaffAction("Mute 10 min", StaffCommand.Mute);
			AddStaffAction("Freeze 10 s", StaffCommand.Freeze);
			AddStaffAction("Pull to me", StaffCommand.Pull);
			AddStaffAction("Kick from world", StaffCommand.Kick);
			AddStaffAction("Jail 10 min", StaffCommand.Jail, 10);
			AddStaffAction("Warn: follow the rules", StaffCommand.Warn,
				0, "please follow the server rules");
			if (OwnRole >= StaffRole.Admin)
				AddStaffAction("Ban 24 h", StaffCommand.Ban, 24, "banned by an admin");
		}

		// The own panel stays hidden until the profile arrives or the timer fires, whichever comes
		// first; both go through ShowWaitingSelfPanel, which opens it once.
		if (self && switchingPlayers)
		{
			// Their own profile waits for the server, which resends it whenever the
			// friends list changes — and adding your first friend or request sends
			// exactly that. A short wait keeps a typed /panel from catching the
			// old build, without leaving the panel blank when nothing comes at all.
			_selfPanelWaiting = true;
			// The timer is one-shot; if the profile shows the panel first, the wait flag is
			// already cleared and the timeout does nothing.
			GetTree().CreateTimer(SelfPanelWaitSeconds).Timeout += ShowWaitingSelfPanel;
		}
		else { _selfPanelWaiting = false; _playerPanel.Visible = true; }
	}

	/// <summary>One button on the player panel.</summary>
	private void AddAction(string text, Action pressed)
	{
		var button = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
		button.Pressed += pressed;
		_playerActions.AddChild(button);
	}

	/// <summary>A world owner's button, in its own colour; marked so OwnerButtonsShown finds it.</summary>
	private void AddDangerAction(string text, StaffCommand cmd, Color colour)
	{
		var button = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
		button.AddThemeColorOverride("font_color", colour);
		button.SetMeta("owner", true);
		button.Pressed += () => AskStaff(cmd, _playerShown ?? "", 0, "");
		_playerActions.AddChild(button);
	}

	/// <summary>A staff button: the command goes to the player the panel shows.</summary>
	private void AddStaffAction(string text, StaffCommand cmd, uint number = 0, string detail = "")
	{
		var button = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
		button.Pressed += () => AskStaff(cmd, _playerShown ?? "", number, detail);
		_playerActions.AddChild(button);
	}

	/// <summary>Open the own-character panel that was held back, if it still is.</summary>
	private void ShowWaitingSelfPanel()
	{
		// HidePlayerPanel or a later panel can clear the flag, so a late timer or profile will not
		// reopen a panel the player already left.
		if (!_selfPanelWaiting) return;
		_selfPanelWaiting = false;
		_playerPanel.Visible = true;
	}

	public void ShowFriendRequest(string name)
	{
		AddLine($"{name} wants to be friends — open Friends (F) to accept.", UiTheme.Chat.PrivateIn);
		Flash($"{name} sent you a friend request");
	}

	/// <summary>What the timer box shows.</summary>
	public string RunClockText => _runClock.Visible ? _runTime.Text + " " + _runTarget.Text : "";

	/// <summary>What the finish banner says, or "" when it isn't up.</summary>
	public string RunBannerText => _runBanner.Visible ? _runBanner.Text : "";

	public Rect2 RunClockRect => _runClock.GetGlobalRect();
}
