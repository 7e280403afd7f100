// A plain stand-in for the game server: the real one is not part of this repository. Without
// --no-db it keeps its accounts and worlds in a plain file in its working folder, talvizo-store.json:
// read at the start, written within a second of a change and when the server stops. --set-role
// changes an account's role in that file.
using System.Text.Json;
using System.Text.Json.Nodes;
using Godot;
using Talvizo.Core.Auth;
using Talvizo.Core.Boot;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;

namespace Talvizo.StandIn.Server;

public sealed partial class Accounts
{
    public IEnumerable<Account> All => _byName.Values;

    public void Restore(Account account) => _byName[AccountNames.Normalize(account.Name)] = account;
}

public sealed record SavedSlot(int Slot, string ItemId, int Quantity, int Weight);

public sealed record SavedAccount(string Name, byte[] Salt, byte[] PasswordHash, StaffRole Role, List<string> Worn,
    uint InventoryRevision, int Capacity, List<SavedSlot> Bag, Sanctions Sanctions, List<HistoryRow> History,
    List<ChatLogLine> ChatLog, HashSet<string> Devices, uint Gems, long Xp, string PersonaOf, DateTimeOffset? SeenAt, TimeSpan Played, List<string> Friends);

/// <summary>A world's tiles row by row (null = empty) and its chunks' revisions as (x, y, revision).</summary>
public sealed record SavedWorld(string Name, string[] Foreground, string[] Background, List<uint[]> Revisions);

public sealed record SavedStore(List<SavedAccount> Accounts, List<SavedWorld> Worlds, Dictionary<string, Sanctions> BannedDevices);

public sealed partial class World
{
    public SavedWorld Save()
    {
        var tiles = Enumerable.Range(0, Width * Height).Select(i => new TileCoord(i % Width, i / Width)).ToList();
        return new SavedWorld(Name, tiles.Select(Grid.Get).ToArray(), tiles.Select(Grid.GetBackground).ToArray(),
            _revisions.Select(r => new[] { (uint)r.Key.X, (uint)r.Key.Y, r.Value }).ToList());
    }

    public void Restore(SavedWorld saved)
    {
        for (int i = 0; i < Width * Height; i++)
        {
            var tile = new TileCoord(i % Width, i / Width);
            Grid.Set(tile, saved.Foreground[i]);
            Grid.SetBackground(tile, saved.Background[i]);
        }
        foreach (var r in saved.Revisions) _revisions[new ChunkCoord((int)r[0], (int)r[1])] = r[2];
    }
}

public partial class ServerBoot
{
    public const string StoreFile = "talvizo-store.json";
    private string _stored;
    /// <summary>Set once the file was read: only then is it written.</summary>
    private bool _storing;

    /// <summary>Reads the file when there is one and keeps it written from then on; nothing with --no-db.</summary>
    private void Load()
    {
        if (_options.NoDatabase) return;
        try
        {
            if (File.Exists(StoreFile) && JsonSerializer.Deserialize<SavedStore>(_stored = File.ReadAllText(StoreFile)) is { } store)
            {
                foreach (var a in store.Accounts)
                {
                    var inventory = new Inventory(_items);
                    if (a.Capacity > Inventory.BaseSlots) inventory.Grow(a.Capacity);
                    inventory.Apply(a.Bag.Select(b => new SlotChange(b.Slot, new ItemStack(b.ItemId, b.Quantity, b.Weight))));
                    _accounts.Restore(new Account
                    {
                        Name = a.Name, Salt = a.Salt, PasswordHash = a.PasswordHash, Role = a.Role, Worn = a.Worn,
                        Inventory = a.Worn is null ? null : inventory, InventoryRevision = a.InventoryRevision, Sanctions = a.Sanctions,
                        History = a.History, ChatLog = a.ChatLog, Devices = a.Devices, Gems = a.Gems, Xp = a.Xp,
                        SeenAt = a.SeenAt, Played = a.Played,
                    });
                }
                foreach (var a in store.Accounts)
                {
                    var account = _accounts.Find(a.Name);
                    if (a.PersonaOf is not null) (account.PersonaOf = _accounts.Find(a.PersonaOf)).Personas.Add(account);
                    account.Friends.UnionWith(a.Friends?.Select(_accounts.Find) ?? []);
                }
                foreach (var w in store.Worlds) _worlds.Get(w.Name).Restore(w);
                foreach (var (device, ban) in store.BannedDevices) _bannedDevices[device] = ban;
            }
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            GD.PushError($"Can't read {StoreFile}: {e.Message}");
            GetTree().Quit(1);
            return;
        }
        _storing = true;
        SaveEverySecond();
    }

    public override void _ExitTree()
    {
        if (_storing) Save();
    }

    private void SaveEverySecond()
    {
        Save();
        GetTree().CreateTimer(1.0).Timeout += SaveEverySecond;
    }

    private void Save()
    {
        var text = JsonSerializer.Serialize(new SavedStore(
            _accounts.All.Select(a => new SavedAccount(a.Name, a.Salt, a.PasswordHash, a.Role, a.Worn, a.InventoryRevision,
                a.Inventory?.Capacity ?? Inventory.BaseSlots,
                a.Inventory?.Snapshot().Select(c => new SavedSlot(c.Slot, c.Stack!.Value.ItemId, c.Stack.Value.Quantity, c.Stack.Value.Weight)).ToList() ?? new(),
                a.Sanctions, a.History, a.ChatLog, a.Devices, a.Gems, a.Xp, a.PersonaOf?.Name, a.SeenAt, a.Played,
                a.Friends.Select(f => f.Name).ToList())).ToList(),
            _worlds.All.Select(w => w.Save()).ToList(), _bannedDevices));
        if (text == _stored) return;
        File.WriteAllText(StoreFile + ".new", text);
        File.Move(StoreFile + ".new", StoreFile, overwrite: true);
        _stored = text;
    }

    /// <summary>--set-role: the account in the file gets the role; the server does not start.</summary>
    public static int SetRole(LaunchOptions options)
    {
        var store = File.Exists(StoreFile) ? JsonNode.Parse(File.ReadAllText(StoreFile)) : null;
        var account = store?["Accounts"]?.AsArray().FirstOrDefault(a =>
            AccountNames.Normalize((string)a!["Name"]!) == AccountNames.Normalize(options.SetRoleName!));
        if (account is null)
        {
            Console.Error.WriteLine($"--set-role: there is no account named {options.SetRoleName} in {StoreFile}.");
            return 1;
        }
        account["Role"] = (int)options.SetRoleTo!.Value;
        File.WriteAllText(StoreFile, store!.ToJsonString());
        Console.WriteLine($"{account["Name"]} is now {options.SetRoleTo}.");
        return 0;
    }
}
