using Godot;

namespace Talvizo.Client.Ui;

/// An inventory/crafting slot panel that doubles as a drop target. Drag data is the
/// source slot index plus whether Shift was held when the drag started; a panel with
/// no `HasItem` predicate cannot start drags but accepts any drop.
public partial class SlotPanel : Panel
{
    /// A drag landed here: the source slot index and whether Shift was held.
    public event System.Action<int, bool>? Dropped;

    /// Left press that is not part of a double click.
    public event System.Action? Clicked;

    /// Second press of a double click, either as flagged by Godot or as two presses
    /// on the same panel within `DoubleClickMs` and `DoubleClickSlop` pixels.
    public event System.Action? DoubleClicked;

    public int SlotIndex { get; set; }
    public System.Func<int, bool>? HasItem { get; set; }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton m && m.ButtonIndex == MouseButton.Left && m.Pressed)
        {
            if (IsDoubleClick(GetInstanceId(), Time.GetTicksMsec(), m.GlobalPosition, m.DoubleClick))
                DoubleClicked?.Invoke();
            else
                Clicked?.Invoke();
        }
    }

    /// Own detection alongside Godot's flag: two presses on the same panel, close in
    /// time and place, count as a double click.
    public const ulong DoubleClickMs = 500;
    private const float DoubleClickSlop = 8f;
    private static ulong _lastPressPanel;
    private static ulong _lastPressMs;
    private static Vector2 _lastPressAt;

    public static bool IsDoubleClick(ulong panel, ulong nowMs, Vector2 at, bool systemSaysDouble)
    {
        // Two presses count as repeated only on the same panel, at most 500 ms apart and within 8
        // pixels, e.g. presses at 1000 ms and 1400 ms, 5 pixels apart.
        bool repeated = panel == _lastPressPanel
            && nowMs - _lastPressMs <= DoubleClickMs
            && at.DistanceTo(_lastPressAt) <= DoubleClickSlop;
        // Godot's own flag alone is enough, even on a different panel or after a longer gap.
        bool isDouble = systemSaysDouble || repeated;
        (_lastPressPanel, _lastPressMs, _lastPressAt) = isDouble
            ? (0, 0, Vector2.Zero) : (panel, nowMs, at);
        // After a double click the stored press is cleared, so a third quick press starts a new
        // pair instead of firing a second double click.
        return isDouble;
    }

    public override Variant _GetDragData(Vector2 atPosition)
    {
        // Returning the default Variant starts no drag, so empty slots and panels without HasItem
        // cannot be dragged from.
        if (HasItem?.Invoke(SlotIndex) != true) return default;

        var preview = new Panel { CustomMinimumSize = Size, Modulate = new Color(1, 1, 1, 0.6f) };
        SetDragPreview(preview);
        // Y carries the Shift state as 1 or 0, read when the drag starts; _DropData turns it back
        // into a bool.
        return new Vector2I(SlotIndex, Input.IsKeyPressed(Key.Shift) ? 1 : 0);
    }

    /// <summary>
    /// Only Vector2I drag data is accepted. A panel with HasItem refuses a drop from its own index;
    /// one without it accepts any index.
    /// </summary>
    public override bool _CanDropData(Vector2 atPosition, Variant data) =>
        data.VariantType == Variant.Type.Vector2I
        && (HasItem == null || data.AsVector2I().X != SlotIndex);

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        var src = data.AsVector2I();
        Dropped?.Invoke(src.X, src.Y == 1);
    }
}
