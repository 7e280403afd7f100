/*
 * Sprite id, atlas and pixel region; a null atlas marks it missing.
 */
namespace Talvizo.Core.Assets;

public readonly record struct SpriteRef(string Id, AtlasDefinition? Atlas, PixelRect Region)
{
    public bool IsMissing => Atlas is null;
}
