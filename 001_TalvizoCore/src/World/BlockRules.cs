/*
 * Item id strings for four blocks are kept as constants, so each id is spelled in only one place.
 */
namespace Talvizo.Core.World;

public static class BlockRules
{
    public const string Lava = "block.lava";
    public const string LavaBlock = "block.lava_block";
    public const string SpawnDoor = "block.spawn_door";
    public const string Bedrock = "block.bedrock";
}
