namespace Talvizo.Core.World;

/// <summary>A world made on this machine rather than received from a server: its tiles.</summary>
public sealed record GeneratedWorld(TileGrid Grid);
