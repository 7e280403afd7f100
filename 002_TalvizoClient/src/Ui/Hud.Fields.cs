/*
 * Holds the state and constant tables that the Hud canvas layer reads: the selected tool, chat log
 * lines and tab, slash emote commands, hotbar and inventory slot views, store tabs and colour
 * looks, and the slot picks for drop, rain, recycle, staff and world-name actions. Several public
 * properties have private setters or are get-only lists, so only this class changes them. Small
 * predicates filter chat lines, history rows, journal entries and slot changes against the current
 * tab, chapter or staff slot. Two static helpers build a button or spin box and append it to a
 * row.
 */
using System;
using System.Collections.Generic;
using Godot;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Ui;

public partial class Hud : CanvasLayer
{
    public Hud()
    {
    }

    /// <summary>
    /// Starts as the fist; only this class can change it.
    /// </summary>
    public HandTool Tool { get; private set; } = HandTool.Fist;

    public string LastFlash { get; private set; } = "";

    private static readonly Vector2 ChatLogSize = new(260, 150);
    /// <summary>
    /// Static, so MakeChatLineBacking runs once for the type and every Hud shares the same style
    /// box.
    /// </summary>
    private static readonly StyleBoxFlat ChatLineBacking = MakeChatLineBacking();

    /// <summary>
    /// Keys include the leading slash and use the default case-sensitive comparer, so "/Dance"
    /// finds nothing; /idk and /shrug both give Shrug, and /fp and /facepalm both give Facepalm.
    /// </summary>
    private static readonly Dictionary<string, Emote> EmoteCommands = new()
    {
        ["/dance"] = Emote.Dance,
        ["/wave"] = Emote.Wave,
        ["/handsup"] = Emote.HandsUp,
        ["/shrug"] = Emote.Shrug,
        ["/idk"] = Emote.Shrug,
        ["/fp"] = Emote.Facepalm,
        ["/facepalm"] = Emote.Facepalm,
        ["/sleep"] = Emote.Sleep,
    };

    private IReadOnlyList<AccessOfferInfo> _accessOffers = Array.Empty<AccessOfferInfo>();
    /// <summary>
    /// Ordinal comparer, so achievement ids match only with exact case.
    /// </summary>
    private readonly HashSet<string> _myAchievements = new(StringComparer.Ordinal);
    private IReadOnlyList<long> _myTotals = Array.Empty<long>();
    public IReadOnlyList<string> AchievementRowsShown { get; private set; } = Array.Empty<string>();
    private readonly List<string> _casePicked = new();

    public List<string> ChatEmojisShown { get; } = new();

    public List<IReadOnlyList<Color>> ChatColoursShown { get; } = new();

    private readonly List<string> _chatLines = new();
    private ChatHistory _history = new();
    /// <summary>
    /// True at start; the chat log begins set to follow the newest line.
    /// </summary>
    private bool _followNewest = true;
    private string _chatLogTab = "All";
    /// <summary>
    /// "All" lets every line through; the other names must equal the third item of ChatPlace for
    /// InChatLogTab to keep a line.
    /// </summary>
    private static readonly string[] ChatLogTabs = { "All", "World", "Megaphone", "Private" };

    private readonly List<(string Id, string Name, Button Button)> _paletteItems = new();

    /// <summary>
    /// Until the setters replace them, these defaults call no item wearable or legendary, and
    /// direction conversion gives null.
    /// </summary>
    public Func<string, bool> IsWearable { get; set; } = _ => false;
    public Func<string, bool> IsLegendary { get; set; } = _ => false;
    public Func<string, int, bool?> ConvertDirection { get; set; } = (_, _) => null;
    private readonly HashSet<string> _worn = new();

    /// <summary>
    /// Three parallel arrays of three; the same index joins a clip with its heading and text label.
    /// </summary>
    private readonly TutorialClip[] _promotionClips = new TutorialClip[3];
    private readonly Label[] _promotionHeads = new Label[3];
    private readonly Label[] _promotionTexts = new Label[3];

    private static readonly Color SlotFill = new(0.1f, 0.11f, 0.16f, 0.6f);
    private static readonly Color SlotBorder = new(0.35f, 0.37f, 0.48f);
    private static readonly Color SelectedBorder = new(1f, 0.89f, 0.54f);
    private static readonly Color LegendaryGold = new(1f, 0.8f, 0.25f);
    private static readonly Color WornColor = new(0.45f, 0.9f, 0.45f);

    private static readonly string[] StatNames = { "Blocks broken", "Trees harvested", "Splices", "Gems earned", "Trees planted", "Blocks placed", "Fish landed" };
    /// <summary>
    /// Holds each index 0 to 6 exactly once, so it can reorder the seven StatNames; read in order
    /// it gives Blocks broken, Blocks placed, Trees planted, Trees harvested, Splices, Gems earned,
    /// Fish landed.
    /// </summary>
    private static readonly int[] StatOrder = { 0, 5, 4, 1, 2, 3, 6 };

    private static readonly Color DangerColour = new(0.86f, 0.26f, 0.24f);
    private static readonly Color PullColour = new(0.27f, 0.5f, 0.9f);
    /// <summary>
    /// "Bag" is a tab of its own; InHistoryTab keeps Bag rows out of "All".
    /// </summary>
    private static readonly string[] HistoryTabs = { "All", "Items", "Blocks", "Trees", "Store", "Bag", "Staff" };
    private static readonly string[] RainSpeeds = { "Very slow", "Slow", "Medium", "Fast", "Very fast" };

    /// <summary>
    /// Keyed by lowercase path ids with underscores, so "gem_hunter" matches but "Gem Hunter" does
    /// not.
    /// </summary>
    private static readonly Dictionary<string, Color> PathColours = new()
    {
        ["farmer"] = new Color(0.47f, 0.82f, 0.36f),
        ["miner"] = new Color(0.72f, 0.74f, 0.82f),
        ["builder"] = new Color(0.93f, 0.58f, 0.36f),
        ["splicer"] = new Color(0.55f, 0.92f, 0.62f),
        ["gem_hunter"] = new Color(0.42f, 0.84f, 1f),
    };

    /// <summary>
    /// Eight tabs, each pairing a store section with its title and blurb; the Sets section is
    /// titled "Outfits".
    /// </summary>
    private static readonly (StoreSection Section, string Title, string Blurb)[] StoreTabs =
    {
        (StoreSection.Items, "Items", "Handy things for your world"),
        (StoreSection.Locks, "Locks", "Keep your builds safe"),
        (StoreSection.Weather, "Weather", "Change your world's sky"),
        (StoreSection.Seeds, "Seeds", "Seed bundles to grow"),
        (StoreSection.Crates, "Crates", "Clothes, a few at random"),
        (StoreSection.Sets, "Outfits", "Whole looks in one go"),
        (StoreSection.Showpieces, "Showpieces", "Rare things to show off"),
        (StoreSection.Laurels, "Laurels", "Bought with Laurels"),
    };

    /// <summary>
    /// Godot's Color(uint) reads each literal as 0xRRGGBBAA; every entry ends in FF, so all are
    /// opaque. The first look is named "default", which is the starting value of _storeTheme.
    /// </summary>
    private static readonly StoreLook[] StoreLooks =
    {
        new("default", new Color(0xEFDFB8FFu), new Color(0xF9EFD6FFu), new Color(0xE6D2A4FFu), new Color(0x46301FFFu), new Color(0x8A7052FFu), new Color(0xD9822BFFu), new Color(0xB8432EFFu)),
        new("winter", new Color(0xEAF3F9FFu), new Color(0xF8FCFEFFu), new Color(0xD5E5F1FFu), new Color(0x22405FFFu), new Color(0x5D7B99FFu), new Color(0x3D8FD1FFu), new Color(0xC0453AFFu)),
        new("halloween", new Color(0x2C1B3FFFu), new Color(0x3B2754FFu), new Color(0x523C74FFu), new Color(0xF5E9D6FFu), new Color(0xB7A2CCFFu), new Color(0xF08A24FFu), new Color(0xFF7D6BFFu)),
        new("spring", new Color(0xF8F0DEFFu), new Color(0xFFFAF0FFu), new Color(0xF3E1D3FFu), new Color(0x47382AFFu), new Color(0x8C765FFFu), new Color(0xE0749AFFu), new Color(0xC0453AFFu)),
    };

    private static readonly Color Outline = new(0.05f, 0.06f, 0.1f);
    private static readonly Color Good = new(0.49f, 0.93f, 0.55f);
    private static readonly Color Worrying = new(1f, 0.78f, 0.32f);
    private static readonly Color Bad = new(1f, 0.42f, 0.36f);
    private static readonly Color SurgeryTeal = new(0.27f, 0.78f, 0.74f);

    private readonly HashSet<Control> _shimmering = new();
    private readonly HashSet<Control> _legendaryPanels = new();

    private readonly List<SlotView> _hotbarSlots = new();
    private readonly List<SlotView> _inventorySlots = new();

    /// <summary>
    /// Starts with one entry for each hotbar index 0 to 7.
    /// </summary>
    private readonly List<int> _recentHotbar = new List<int> { 0, 1, 2, 3, 4, 5, 6, 7 };

    private string _pickTone = "";
    private string _pickScar = "";
    private string _pickTitle = "";
    private IReadOnlyList<long> _ownTotals = Array.Empty<long>();
    public List<string> CustomizeChoicesShown { get; } = new();
    /// <summary>
    /// -1 means no slot is picked; DropSlotStale treats any negative slot as stale.
    /// </summary>
    private int _dropSlot = -1;
    private readonly List<ChatEmoji> _emojiChoices = new();
    private readonly List<Button> _eventButtons = new();
    public IReadOnlyList<string> YourStatsShown { get; private set; } = Array.Empty<string>();
    public IReadOnlyList<string> YourWorldsShown { get; private set; } = Array.Empty<string>();
    private string _historyTab = "All";
    /// <summary>
    /// Room for six preview icons.
    /// </summary>
    private readonly TextureRect[] _rainPreviewItems = new TextureRect[6];
    private string _rainItem = "";
    private int _rainSlot = -1;
    private IReadOnlyList<JournalEntry> _journal = Array.Empty<JournalEntry>();
    public Func<string, string> GrowsOf { get; set; } = _ => null;
    public IReadOnlyList<string> MyWorldsShown { get; private set; } = Array.Empty<string>();
    private IReadOnlyList<WireOffer> _offers = Array.Empty<WireOffer>();

    /// <summary>Invoked when a hotbar slot is selected, carrying its index 0-7.</summary>
    [Signal] public delegate void HotbarSelectionChangedEventHandler(int index);

    /// <summary>Invoked when the inventory window is toggled, carrying whether it is now visible.</summary>
    [Signal] public delegate void InventoryToggledEventHandler(bool visible);

    /// <summary>
    /// Defaults to identity, so an id is shown as its own name until replaced.
    /// </summary>
    private System.Func<string, string> _nameOf = id => id;

    private readonly List<(PanelContainer panel, ScrollContainer frame, Control narrow)> _fitted = new();
    private readonly List<(TextureButton, string)> _iconButtons = new();

    public int Level { get; private set; } = 1;

    public List<string> PathRowsShown { get; } = new();
    private int _recycleSlot = -1;
    public IReadOnlyList<string> LookupNames { get; private set; } = Array.Empty<string>();
    private int _staffSlot = -1;
    private string _storeTheme = "default";
    public IReadOnlyList<string> StorePreviewWorn { get; private set; } = Array.Empty<string>();
    private readonly List<(WireOffer offer, PanelContainer card, Label price)> _storeCards = new();
    private readonly Dictionary<string, Texture2D> _storePatterns = new();
    private readonly List<(Control, string)> _storeInked = new();
    /// <summary>
    /// Defaults to true for every id until replaced.
    /// </summary>
    private Func<string, bool> _soldOnce = _ => true;
    private readonly List<ToolSlot> _surgeryTools = new();
    private IReadOnlyList<(SurgeryTool, string)> _surgeryToolItems = Array.Empty<(SurgeryTool, string)>();
    private readonly HashSet<string> _surgeryLines = new();
    private readonly List<string> _surgeryReadingsShown = new();
    private double _patientBoxLeft = -1;
    private readonly List<TradeSlotView> _mySlots = new();
    private readonly List<TradeSlotView> _theirSlots = new();
    private readonly List<(int Slot, int Quantity)> _myOffer = new();
    private int _worldNameSlot = -1;

    /// <summary>
    /// The null-conditional operators give null when _shown is null or the entry at i is null,
    /// rather than throwing.
    /// </summary>
    private string ItemIdAt(int i) => _shown?[i]?.ItemId;

    /// <summary>
    /// "All" keeps every line; otherwise the line's place must map to the same tab name exactly.
    /// </summary>
    private bool InChatLogTab(ChatLogLine l) =>
        _chatLogTab == "All" || ChatPlace(l.Where).Item3 == _chatLogTab;

    /// <summary>
    /// Stale when no slot is picked, the slot now holds another item, or DropSlot() now returns
    /// another slot; e.g. slot 3 picked for "x" but now holding "y" is stale. The slot &lt; 0 test
    /// comes first, so ItemIdAt never gets a negative index.
    /// </summary>
    private bool DropSlotStale(int slot, string item) =>
        slot < 0 || ItemIdAt(slot) != item || DropSlot() != slot;

    private bool InHistoryTab(HistoryRow r)
    {
        var tab = HistoryKind(r.Kind).Item3;
        // On "All" every row shows except Bag rows; on any other tab only rows of that exact kind
        // show.
        return _historyTab == "All" ? tab != "Bag" : tab == _historyTab;
    }

    private bool InJournalChapter(JournalEntry e) => e.Chapter == _journalChapter;

    /// <summary>
    /// This and IsStaffSlot are exact complements, so together they split a set of slot changes
    /// into the staff slot and the rest.
    /// </summary>
    private bool NotStaffSlot(SlotChange s) => s.Slot != _staffSlot;

    private bool IsStaffSlot(SlotChange s) => s.Slot == _staffSlot;

    internal static Button AddButton(HBoxContainer row, string text, Action pressed)
    {
        // FocusMode None keeps a click from taking keyboard focus away from the game.
        var button = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
        button.Pressed += pressed;
        row.AddChild(button);
        return button;
    }

    internal static SpinBox AddSpinBox(HBoxContainer row, double min, double max, double value, double step = 1)
    {
        var box = new SpinBox
        {
            MinValue = min,
            MaxValue = Math.Max(min, max),
            Step = step,
            Value = value,
            CustomMinimumSize = new Vector2(84f, 0),
        };
        row.AddChild(box);
        return box;
    }

    /// <summary>
    /// One slot's view parts: its panel, item icon, count label and a mark for worn items.
    /// </summary>
    private sealed record SlotView(SlotPanel Panel, TextureRect Icon, Label Count, ColorRect WornMark);

    private sealed record Tip(TutorialClip.Kind Kind, string First, string Second, string Head, string Text);
}
