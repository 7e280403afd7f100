/*
 * Extends the Hud with fixed stored-tank limits and the HandTool choices Item, Fist and Wrench.
 */
using Godot;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Ui;

public partial class Hud : CanvasLayer
{
    private static class StoredTankLimits
    {
        public const int MaxFish = 25;
        public const int MaxWeight = 50000;
    }

    public enum HandTool { Item, Fist, Wrench }
}
