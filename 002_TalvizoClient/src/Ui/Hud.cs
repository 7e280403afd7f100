using Talvizo.Client.Presentation;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Shared.Content;
using Godot;
using System;
using System.Collections.Generic;

namespace Talvizo.Client.Ui;

public partial class Hud : CanvasLayer
{
    VBoxContainer _accessOfferBox = null!;
    AchievementCelebration _celebration = null!;
    PanelContainer _achievementsPanel = null!;
    VBoxContainer _achievementRows = null!;
    VBoxContainer _achievementTop = null!;
    string? _achievementCategory;

    PanelContainer _towerPanel = null!;
    TextureRect _towerIcon = null!;
    Label _towerWhat = null!;
    Label _towerHeld = null!;
    Label _towerWhen = null!;
    Button _towerRing = null!;
    Button _towerTake = null!;
    Button _towerChoose = null!;
    GridContainer _towerChoices = null!;
    (ushort X, ushort Y) _towerTile;
    double _towerReadyAt;

    PanelContainer _boardPanel = null!;
    Label _boardStatus = null!;
    VBoxContainer _boardNotes = null!;
    ScrollContainer _boardScroll = null!;
    const int BoardNotesUnscrolled = 4;
    const float BoardScrollHeight = 230;
    LineEdit _boardEdit = null!;
    Button _boardPin = null!;
    Button _boardClear = null!;
    Button _boardClose = null!;
    HBoxContainer _boardOwnerRow = null!;
    (ushort X, ushort Y)? _boardAsked;

    /// <summary>How many bans the modal can pick before it stops taking more.</summary>
    public const int MaxPickedBans = 10;

    PanelContainer _casePanel = null!;
    Label _caseHeader = null!;
    Label _caseEvidence = null!;
    Label _caseTimeline = null!;
    Label _caseAccount = null!;
    Label _caseChat = null!;
    Label _caseBanWhat = null!;
    CaseWeb _caseWeb = null!;
    Control _caseBanRow = null!;
    SpinBox _caseBanHours = null!;
    LineEdit _caseBanReason = null!;
    Button _casePick = null!;
    StaffCase? _case;
    StaffCommand _caseBanKind;

    const int ChatLinesShown = 100;
    Button _channel = null!;
    VBoxContainer _chatLog = null!;
    ScrollContainer _chatScroll = null!;
    PanelContainer _chatBacking = null!;

    /// <summary>The viewport size the backing last measured for, so a steady screen does no work.</summary>
    Vector2 _chatFitFor;
    Control _chatBox = null!;
    LineEdit _chatInput = null!;
    HBoxContainer _chatRow = null!;
    AcceptDialog _warning = null!;
    const int ChatLinePadding = 4;
    bool _typingShown;

    PanelContainer _chatLogPanel = null!;
    Label _chatLogTitle = null!;
    Label _chatLogLine = null!;
    HBoxContainer _chatLogTabs = null!;
    VBoxContainer _chatLogRows = null!;
    Button _chatLogMore = null!;
    StaffChatLog? _staffChatLog;

    PanelContainer _palette = null!;
    LineEdit _paletteSearch = null!;
    GridContainer _paletteGrid = null!;
    Control _paletteBody = null!;
    Button _paletteFold = null!;

    /// <summary>The hotbar's slots, left to right.</summary>
    public const int HotbarSize = 8;

    /// <summary>The backpack's slots.</summary>
    public const int InventorySlots = 128;

    /// <summary>The backpack's width in slots.</summary>
    const int InventoryColumns = 8;

    const int SlotPixels = 36;
    const double MessageSeconds = 1.6;
    double _shimmer;
    double _shimmerStep;
    StyleBoxFlat? _shimmerFrame;
    LineEdit _bagSearch = null!;
    PanelContainer _inventoryPanel = null!;
    VBoxContainer _drawer = null!;
    PanelContainer _drawerTab = null!;
    Label _drawerTabText = null!;
    PanelContainer _bag = null!;
    bool _dragging;
    bool _dragMoved;
    float _dragStartY;
    float _dragStartHeight;
    Control _inventoryClip = null!;
    HBoxContainer _hotbar = null!;
    string? _clickedItem;
    string? _pickedClothes;
    int? _movedTo;
    bool _inventoryOpen;
    Tween? _drawerTween;
    const float DrawerSeconds = 0.18f;
    Label _message = null!;
    double _messageLeft;
    AssetRegistry? _assets;
    ClientInventoryMirror _shown;
    SlotView _fistSlot = null!;
    SlotView _wrenchSlot = null!;
    Control _root = null!;
    PauseMenu _menu = null!;
    ClientSettings? _settings;
    string? _season;
    float? _drawerStop;
    const float DrawerSnapShut = 16f;
    GridContainer _bagGrid = null!;
    ScrollContainer _bagScroll = null!;

    /// <summary>How many rows of the bag show: the rest wait behind the scrollbar.</summary>
    public const int BagRowsShown = 4;

    /// <summary>How long an item's name stays visible after a change or a pick, in seconds.</summary>
    const double ItemNameSeconds = 1.8;

    Label _itemName = null!;
    double _itemNameLeft;
    string? _selectedItemShown;
    const float SeedIconInset = 9;

    PanelContainer _customizePanel = null!;
    Control _previewBox = null!;
    PlayerAvatar? _preview;
    GridContainer _toneGrid = null!;
    HBoxContainer _scarRow = null!;
    HBoxContainer _titleRow = null!;
    Label _titleNote = null!;
    Label _customizeNote = null!;
    PanelContainer _displayPanel = null!;
    Label _displayText = null!;
    TextureRect _displayIcon = null!;
    Button _displayPut = null!;
    Button _displayTake = null!;
    (ushort X, ushort Y) _displayTile;
    Button _dropButton = null!;
    PanelContainer _dropDialog = null!;
    Label _dropTitle = null!;
    TextureRect _dropIcon = null!;
    SpinBox _dropAmount = null!;
    string? _dropItem;
    bool _amountForTrade;
    Button _dropConfirmButton = null!;

    const int EmojiRowsShown = 6;
    const float EmojiRowHeight = 24;
    PanelContainer _emojiSuggest = null!;
    ScrollContainer _emojiScroll = null!;
    VBoxContainer _emojiRows = null!;
    int _emojiChosen;
    (int Start, int End)? _emojiWord;

    Label _laurelsLabel = null!;
    TextureRect _laurelIcon = null!;

    PanelContainer _errandPanel = null!;
    VBoxContainer _errandRows = null!;
    VBoxContainer _goalRows = null!;
    Label _errandStatus = null!;
    Label _weekLabel = null!;
    Button _handIn = null!;
    ErrandInfo? _errand;
    GoalProgress? _goals;
    double _errandCountdown;
    double _weekCountdown;
    double _errandTick;

    Label _eventBanner = null!;
    PanelContainer _eventMenu = null!;
    WorldEventKind _eventKind;
    double _eventLeft;
    Label _inverted = null!;
    double _invertedLeft;

    PanelContainer _friendsPanel = null!;
    PanelContainer _playerPanel = null!;
    VBoxContainer _friendRows = null!;
    VBoxContainer _playerActions = null!;
    Label _playerTitle = null!;
    Label _playerRole = null!;
    Label _playerProfile = null!;
    Label _playerLevel = null!;
    HBoxContainer _ownLevelRow = null!;
    bool _playerIsSelf;
    VBoxContainer _yourProfile = null!;
    CheckBox _shareLocation = null!;
    bool _refreshingFriends;
    FriendsList? _friends;
    string? _playerShown;
    string? _joinFriendNext;
    ulong _friendsAtMs;
    StaffRole _playerShownRole;
    bool _playerOwnsWorld;
    bool _selfPanelWaiting;
    const double SelfPanelWaitSeconds = 0.6;

    PanelContainer _runClock = null!;
    Label _runTime = null!;
    Label _runTarget = null!;
    Label _runBanner = null!;
    HauntedRunStatus? _runStatus;
    double _runElapsed;
    double _runLimit;
    double _runBannerLeft;

    PanelContainer _historyPanel = null!;
    Label _historyTitle = null!;
    Label _historyLine = null!;

    /// <summary>The history's chapter strip: one tab per page.</summary>
    HBoxContainer _historyTabs = null!;

    VBoxContainer _historyRows = null!;
    Button _historyMore = null!;
    StaffHistory? _staffHistory;

    PanelContainer _rainPanel = null!;
    TextureRect _rainIcon = null!;
    Label _rainName = null!;
    Label _rainFallText = null!;
    Label _rainSpinText = null!;
    HSlider _rainFall = null!;
    HSlider _rainSpin = null!;
    ColorRect _rainPreview = null!;
    (int X, int Y)? _rainTile;

    const float JournalCardWidth = 150;
    const float JournalCardHeight = 56;
    PanelContainer _journalPanel = null!;
    Label _journalCount = null!;
    Label _journalChapterLine = null!;
    ProgressBar _journalBar = null!;
    HBoxContainer _journalTabs = null!;
    GridContainer _journalGrid = null!;

    /// <summary>Which chapter tab the window last showed.</summary>
    int _journalChapter;

    PanelContainer _myWorldsPanel = null!;
    LineEdit _myWorldsSearch = null!;
    VBoxContainer _myWorldsRows = null!;
    Label _myWorldsAreas = null!;
    YourProfile? _myWorldsFrom;

    Label _gemsLabel = null!;
    TextureRect _gemIcon = null!;
    Label _realmLabel = null!;
    PanelContainer _storePanel = null!;

    PanelContainer _lockPanel = null!;
    Label _lockTitle = null!;
    Label _lockOwner = null!;
    Label _lockSize = null!;
    CheckBox _lockPublic = null!;
    CheckBox _lockOnlyBlocks = null!;
    VBoxContainer _lockAccessRows = null!;
    Button _lockPick = null!;
    Button _lockLeave = null!;
    Label _purchaseLabel = null!;
    bool _refreshingLock;

    const float PanelGap = 8;
    const float PanelChrome = 24;
    const float ScrollBarRoom = 12;

    Label _xpLabel = null!;
    ProgressBar _levelBar = null!;
    Control _corner = null!;
    bool _levelSeen;
    PanelContainer _pathsPanel = null!;
    VBoxContainer _pathRows = null!;
    PathsState? _paths;
    string? _confirming;
    PanelContainer _promotion = null!;
    Label _promotionTitle = null!;
    Label _promotionLine = null!;
    Label _promotionFooter = null!;

    Button _recycleButton = null!;
    PanelContainer _recycleDialog = null!;
    Label _recycleTitle = null!;
    TextureRect _recycleIcon = null!;
    SpinBox _recycleAmount = null!;
    Button _recycleConfirm = null!;
    string? _recycleItem;

    PanelContainer _reportsPanel = null!;
    Label _reportsTitle = null!;
    Label _reportHead = null!;
    Label _reportOthers = null!;
    Label _reportReason = null!;
    Label _reportChat = null!;
    VBoxContainer _reportCards = null!;
    Control _reportDetail = null!;
    Button _reportSort = null!;
    Button _reportCase = null!;
    Button _reportClose = null!;
    StaffReports? _reports;
    uint? _reportChosen;
    bool _reportsByCount;
    public const int MaxReportsClosed = 10;

    PanelContainer _lookupPanel = null!;
    Label _lookupTitle = null!;
    Label _lookupLine = null!;
    VBoxContainer _lookupRows = null!;

    const int StaffBagColumns = 8;
    PanelContainer _staffPanel = null!;
    Label _staffHeader = null!;
    Label _staffSelected = null!;
    Label _staffGems = null!;
    Label _staffWorldLocks = null!;
    Label _staffAreaLocks = null!;
    GridContainer _staffBag = null!;
    SpinBox _staffTakeCount = null!;
    SpinBox _staffTakeGems = null!;
    Button _staffTake = null!;
    Button _staffTakeGemsButton = null!;
    Button _staffGoTo = null!;
    Control _staffTakeRow = null!;
    Control _staffGemsRow = null!;
    StaffPlayerInfo? _staffInfo;

    const float TileWidth = 68;
    const float TileHeight = 80;
    const float TileGap = 4;
    const float TabsWidth = 96;
    const float DetailWidth = 160;
    const float CardWidth = 140;
    const float CardHeight = 70;
    const float CardGap = 4;
    const int TileColumns = 4;
    const float StoreChrome = 44;
    ScrollContainer _storeShelf = null!;
    GridContainer _storeGrid = null!;
    VBoxContainer _storeTabList = null!;
    Label _storeBalance = null!;
    Label _storeHeading = null!;
    Label _storeSubheading = null!;
    Control _storeLaurels = null!;
    TextureRect _storeGemIcon = null!;
    TextureRect _storeCrest = null!;
    Label _storeCrestName = null!;
    Label _storePickName = null!;
    Label _storePickText = null!;
    Label _storePickPrice = null!;
    PanelContainer _storeWell = null!;
    TextureRect _storeWellPicture = null!;
    Control _storePreviewBox = null!;
    PlayerAvatar? _storePreview;
    const float StorePreviewWidth = 64;
    const float StoreWellHeight = 84;
    TextureRect _storePickCoin = null!;
    Button _storeBuy = null!;
    Button _storeClose = null!;
    StoreSection? _storeTab;
    StorePick? _storePick;

#if false // Out of the build: a copy of _boldFont; the one built is in Hud.Store.cs.
    static FontVariation _boldFont = new()
    {
        BaseFont = ThemeDB.FallbackFont,
        OpentypeFeatures = new Godot.Collections.Dictionary { { "weight", 900 } }
    };
#endif

    const double PatientBoxSecondsAfterEnd = 5;
    PanelContainer _surgeryPanel = null!;
    TextureRect _surgeryIcon = null!;
    Label _surgerySubtitle = null!;
    Label _surgeryStory = null!;
    Label _surgeryResult = null!;
    Label _surgeryEnd = null!;
    GridContainer _surgeryReadings = null!;
    PanelContainer _surgeryResultBox = null!;
    GridContainer _surgeryToolGrid = null!;
    Button _surgeryGiveUp = null!;
    Button _surgeryClose = null!;
    Label _surgeryHint = null!;
    SurgeryShown? _surgery;
    PanelContainer _patientBox = null!;
    Label _patientTitle = null!;
    Label _patientReadings = null!;
    Label _patientResult = null!;

    PanelContainer _tankPanel = null!;
    Label _tankText = null!;
    VBoxContainer _tankRows = null!;
    (ushort X, ushort Y) _tankPort;

    PanelContainer _textPanel = null!;
    Label _textTitle = null!;
    Label _textHint = null!;
    LineEdit _textEdit = null!;
    (ushort X, ushort Y) _textTile;

    const float TradeSlotSize = 44;
    PanelContainer _tradePanel = null!;
    PanelContainer _theirTradePanel = null!;
    PanelContainer _tradeBar = null!;
    PanelContainer _tradeAskPanel = null!;
    Label _tradeTitle = null!;
    Label _tradeStatus = null!;
    Label _tradeAskText = null!;
    Label _theirHeading = null!;
    Label _theirState = null!;
    Label _myState = null!;
    Button _tradeAccept = null!;
    Button _tradeConfirm = null!;
    TradeState? _trade;
    string? _tradeAsker;

    /// <summary>Seconds still to wait before Confirm does anything, after the trade changes.</summary>
    double _confirmWait;

    PanelContainer _vendPanel = null!;
    Label _vendTitle = null!;
    VBoxContainer _vendBody = null!;
    VendInfo? _vend;
    SpinBox _vendQuantity = null!;
    SpinBox _vendStockAmount = null!;
    SpinBox _vendTakeAmount = null!;
    SpinBox _vendPrice = null!;
    OptionButton _vendMode = null!;
    Label _vendTotal = null!;

    PanelContainer _worldNamePanel = null!;
    Label _worldNameTitle = null!;
    Label _worldNameHint = null!;
    LineEdit _worldNameInput = null!;

    /// <summary>The offers sent to you, still up for an answer.</summary>
    public IReadOnlyList<AccessOfferInfo> AccessOffersShown => _accessOffers;

    /// <summary>The player's answer to an offer: its id, and whether it was accepted.</summary>
    public event Action<Guid, bool>? AccessResponded;

    /// <summary>
    /// The offer box lives inside the player panel's body and starts hidden until
    /// RefreshAccessOffers finds offers to show.
    /// </summary>
    void BuildAccessOffers(VBoxContainer playerBody)
    {
        _accessOfferBox = new VBoxContainer { Visible = false };
        _accessOfferBox.AddThemeConstantOverride("separation", 4);
        playerBody.AddChild(_accessOfferBox);
    }

    /// <summary>Shows your access offers.</summary>
    public void SetAccessOffers(AccessOffers offers)
    {
        // Detects an added offer only by the list growing; when one offer is answered and another
        // arrives in the same update, the count stays the same and no flash is shown.
        var newOne = offers.Offers.Count > _accessOffers.Count;
        _accessOffers = offers.Offers;
        RefreshAccessOffers();
        // The flash names the last offer in the list, which is taken to be the newest; the count
        // check keeps an empty list from reaching the index.
        if (newOne && offers.Offers.Count > 0)
            Flash($"{offers.Offers[^1].OwnerName} offers you access: wrench yourself to accept");
    }

    void RefreshAccessOffers()
    {
        // QueueFree leaves the old rows in the tree until the frame ends, so the box briefly holds
        // old and new rows together; child counts taken right after a refresh include both.
        foreach (var child in _accessOfferBox.GetChildren())
            child.QueueFree();
        // The box only shows on the player's own panel and only while there are offers, so
        // clearing it first keeps stale rows from lingering when it hides.
        _accessOfferBox.Visible = _playerIsSelf && _accessOffers.Count > 0;
        if (!_accessOfferBox.Visible) return;

        var title = new Label { Text = "Access offered to you" };
        title.AddThemeColorOverride("font_color", UiTheme.Accent);
        _accessOfferBox.AddChild(title);
        foreach (var offer in _accessOffers)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 6);
            // The minimum width keeps word wrapping from squeezing the label down to a single
            // column beside the two buttons.
            row.AddChild(new Label
            {
                Text = $"{offer.OwnerName}'s {_nameOf(offer.LockItemId)} in {offer.World}",
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(200, 0)
            });
            // Copies the id into a local so each button's handler captures this offer's id and not
            // a variable shared across the loop.
            var id = offer.Id;
            // Buttons take no focus so a click doesn't pull keyboard focus away from the game or
            // the chat input.
            var accept = new Button { Text = "Accept", FocusMode = Control.FocusModeEnum.None };
            // The answer is only raised as an event; the offer stays listed until a new list
            // arrives through SetAccessOffers.
            accept.Pressed += () => AccessResponded?.Invoke(id, true);
            var deny = new Button { Text = "Deny", FocusMode = Control.FocusModeEnum.None };
            deny.Pressed += () => AccessResponded?.Invoke(id, false);
            row.AddChild(accept);
            row.AddChild(deny);
            _accessOfferBox.AddChild(row);
        }
    }

    static AchievementRules AchievementList => GameBuild.Achievements;

    public AchievementCelebration Celebration => _celebration;

    public IReadOnlyCollection<string> MyAchievements => _myAchievements;

    public bool AchievementsPanelVisible => _achievementsPanel.Visible;
    public string? AchievementCategoryShown => _achievementCategory;
    public int AchievementCardsShown => _achievementRows.GetChildCount();

    void BuildAchievements(Control root)
    {
        _achievementsPanel = MakePanel("Achievements", out var body,
            () => _achievementsPanel.Visible = false);
        _achievementTop = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _achievementTop.AddThemeConstantOverride("separation", 5);
        body.AddChild(_achievementTop);
        var scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(462, 238),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        _achievementRows = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _achievementRows.AddThemeConstantOverride("separation", 3);
        scroll.AddChild(_achievementRows);
        body.AddChild(scroll);
        root.AddChild(_achievementsPanel);
        _achievementsPanel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.Center);
        // The celebration always asks for earned art, since it only plays for medals the player
        // has just gained.
        _celebration = new AchievementCelebration
        {
            Name = "AchievementCelebration",
            MedalArt = a => MedalArt(a, true)
        };
        root.AddChild(_celebration);
    }

    /// <summary>
    /// Turns a category into the piece used in sprite ids, for example "Deep Mining" becomes
    /// "deep_mining".
    /// </summary>
    static string CategorySlug(string category) => category.ToLowerInvariant().Replace(' ', '_');

    /// <summary>The sprite with the given id, or the fallback's when there is none.</summary>
    Texture2D? AchievementSprite(string id, string fallback) =>
        _assets is null ? null : _assets.GetSprite(_assets.HasSprite(id) ? id : fallback);

    /// <summary>One medal's picture: its tier over its category, or the locked art until it's earned.</summary>
    Texture2D? MedalArt(Achievement a, bool have)
    {
        var tier = a.Tier.ToString().ToLowerInvariant();
        // An unearned hidden medal shows the "secrets" art, so its category isn't given away
        // before it's earned.
        var side = a.Hidden && !have ? "secrets" : CategorySlug(a.Category);
        var gone = have ? "" : ".locked";
        // For example, an unearned gold medal in "Deep Mining" asks for
        // "ach.medal.gold.deep_mining.locked" and, failing that, "ach.medal.gold.levels.locked";
        // with no assets loaded the result is null.
        return AchievementSprite($"ach.medal.{tier}.{side}{gone}", $"ach.medal.{tier}.levels{gone}");
    }

    public void SetAchievements(IReadOnlyList<string> ids)
    {
        // Replaces the whole set, so medals celebrated earlier but missing from this list are
        // dropped.
        _myAchievements.Clear();
        _myAchievements.UnionWith(ids);
        if (_achievementsPanel.Visible) RefreshAchievementList();
    }

    /// <summary>A medal that just came in.</summary>
    public void CelebrateAchievement(string id)
    {
        // Add returning false means the medal was already held, so a repeated notice never
        // celebrates twice; an id unknown to the rules is still added to the set but isn't
        // celebrated.
        if (!_myAchievements.Add(id) || AchievementList.Get(id) is not { } a) return;
        _celebration.Celebrate(a);
        // The list is only rebuilt while the panel is open; ShowAchievements rebuilds it on
        // opening, so a closed panel never goes stale.
        if (_achievementsPanel.Visible) RefreshAchievementList();
    }

    public void ShowAchievements()
    {
        // Closes the other centred panels first so they don't stack over the achievements panel.
        HideStore();
        HideLock();
        HideErrands();
        HideSocial();
        _achievementsPanel.Visible = true;
        RefreshAchievementList();
    }

    (long, long) Progress(Achievement a)
    {
        // Level medals compare the player's current level with the required one and ignore any
        // stat.
        if (a.Level is { } level)
            return (Level, level);
        // Stat medals read the player's running total for that stat; a stat whose index is past
        // the end of the totals counts as zero, for example before the totals have arrived.
        if (a.Stat is { } stat)
            return ((int)stat < _myTotals.Count ? _myTotals[(int)stat] : 0, a.Target);
        // A medal with neither a level nor a stat reports zero progress toward its target.
        return (0, a.Target);
    }

    /// <summary>
    /// Removes each child at once so the parent's child count drops right away; QueueFree alone
    /// would leave the children counted until the frame ends.
    /// </summary>
    static void Clear(Node parent)
    {
        foreach (var child in parent.GetChildren())
        {
            parent.RemoveChild(child);
            child.QueueFree();
        }
    }

    static Label Small(string text, Color colour, int size = 11)
    {
        var label = new Label { Text = text, VerticalAlignment = VerticalAlignment.Center };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", colour);
        return label;
    }

    /// <summary>
    /// Nearest filtering keeps pixel art sharp when it's scaled, and ignoring the mouse lets clicks
    /// pass through to the row underneath.
    /// </summary>
    static TextureRect Picture(Texture2D? texture, int size) => new()
    {
        Texture = texture, CustomMinimumSize = new Vector2(size, size),
        StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
        ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
        SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        TextureFilter = CanvasItem.TextureFilterEnum.Nearest, MouseFilter = Control.MouseFilterEnum.Ignore
    };

    /// <summary>
    /// The bar works on a 0 to 1 scale, and the part is clamped so overshoot or a negative value
    /// can't draw outside it; for example, 150 of 100 shows as full.
    /// </summary>
    static ProgressBar Bar(double part, Color fill, Color light, Vector2 size)
    {
        var bar = new ProgressBar
        {
            MinValue = 0, MaxValue = 1, Value = Math.Clamp(part, 0, 1), ShowPercentage = false,
            CustomMinimumSize = size, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter
        };
        bar.AddThemeStyleboxOverride("background", UiTheme.Box(new Color(0.05f, 0.06f, 0.10f), SlotBorder, 1, 0, 0));
        var fillBox = UiTheme.Box(fill, light, 0, 0, 0);
        // Only the top border is drawn on the fill, giving it a thin light edge along its upper
        // side.
        fillBox.BorderWidthTop = 1;
        bar.AddThemeStyleboxOverride("fill", fillBox);
        return bar;
    }
}
