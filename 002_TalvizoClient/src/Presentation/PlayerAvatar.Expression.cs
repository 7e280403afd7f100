using Godot;

namespace Talvizo.Client.Presentation;

public partial class PlayerAvatar : Node2D
{
    /// <summary>The faces the avatar can show: normal, punching, hurt, talking, happy, sleeping.</summary>
    public enum Expression { Normal, Punch, Hurt, Talk, Happy, Sleep }
}
