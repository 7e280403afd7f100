// A plain stand-in for the game server: the real one is not part of this repository. Staff tools:
// the staff commands checked with the Core's StaffRules (who may use what, who outranks whom, the
// limits) and kept as the Core's Sanctions; player reports and the staff's look-ups (case, history,
// alts, worlds, chat log, a player's bag) from what this stand-in saw; the staff's own powers (ghost,
// flying, lock bypass, personas, watching a player, a world's mode).
using Godot;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;

namespace Talvizo.StandIn.Server;

public sealed partial class Session
{
    /// <summary>The computer the client said it runs on (ClientDevice).</summary>
    public string Device = "";
    public ulong FrozenUntilMs;
    /// <summary>/ghost: unseen by the players the staffer outranks. /bypass: locks don't stop them.</summary>
    public bool Ghost, Bypass;
    /// <summary>The player a /watch follows from world to world.</summary>
    public Account Watching;
    /// <summary>Where the player was before staff last moved them, for /back.</summary>
    public (string World, float X, float Y)? Back;
}

public sealed partial class Account
{
    public Sanctions Sanctions = Sanctions.None;
    /// <summary>What happened to and with the account, oldest first, at most StaffRules.MaxHistory rows.</summary>
    public List<HistoryRow> History = new();
    /// <summary>What the account said, oldest first, at most StaffRules.MaxChatLog lines.</summary>
    public List<ChatLogLine> ChatLog = new();
    /// <summary>The computers the account logged in from.</summary>
    public HashSet<string> Devices = new();
    /// <summary>/unreveal: the staff role is shown as a player's. /hidestatus: friends see the account offline.</summary>
    public bool Hidden, StatusHidden;
    /// <summary>The staff account a persona belongs to, and a staff account's personas.</summary>
    public Account PersonaOf;
    public readonly List<Account> Personas = new();
}

public sealed partial class Accounts
{
    /// <summary>A persona of the staff account: it logs in only by the token of a switch.</summary>
    public Account NewPersona(string name, Account of)
    {
        var persona = new Account { Name = name, Salt = Bytes(16), PasswordHash = Bytes(32), PersonaOf = of };
        _byName[AccountNames.Normalize(name)] = persona;
        of.Personas.Add(persona);
        return persona;
    }

    private static byte[] Bytes(int count) => System.Security.Cryptography.RandomNumberGenerator.GetBytes(count);

    public void Rename(Account account, string name)
    {
        _byName.Remove(AccountNames.Normalize(account.Name));
        account.Name = name;
        _byName[AccountNames.Normalize(name)] = account;
    }
}

public sealed partial class World
{
    /// <summary>Who was kicked out of the world, by account name, and until when.</summary>
    public readonly Dictionary<string, DateTimeOffset> KickedOut = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>/lock: players can't come in.</summary>
    public bool Closed;
    /// <summary>/worldmode: 0 normal, 1 protect (only staff build), 2 nolocks (no lock may be placed).</summary>
    public uint Mode;
}

public partial class ServerBoot
{
    /// <summary>How long a kick keeps a player out of the world.</summary>
    private static readonly TimeSpan KickedFor = TimeSpan.FromHours(1);

    /// <summary>The numbers of the player reports (Bag.cs keeps them) that staff closed.</summary>
    private readonly HashSet<uint> _closedReports = new();
    /// <summary>Computers banned with /banpc, and until when.</summary>
    private readonly Dictionary<string, Sanctions> _bannedDevices = new();

    /// <summary>The staff messages; false for any other message.</summary>
    private bool Staff(Session s, uint sequence, IClientMessage message)
    {
        switch (message)
        {
            case ClientDevice d:
                s.Device = d.DeviceId;
                return false;
            case StaffCommandRequest c when s.Account is not null:
                Command(s, sequence, c);
                return true;
        }
        return false;
    }

    /// <summary>A banned account, or one on a banned computer, is refused with the ban's words;
    /// any other login is written in the account's history. True when refused.</summary>
    private bool Banned(Session s, Account account)
    {
        var now = DateTimeOffset.UtcNow;
        var ban = account.Sanctions.IsBanned(now) ? account.Sanctions
            : _bannedDevices.GetValueOrDefault(s.Device) is { } d && d.IsBanned(now) ? d : null;
        if (ban is not null)
        {
            Send(s, new ServerNotice(NoticeCode.Kicked, BanText(ban)));
            Send(s, LoginResult.Failed(AuthStatus.Banned));
            return true;
        }
        if (s.Device.Length > 0) account.Devices.Add(s.Device);
        Log(account, "login", "", "");
        return false;
    }

    private static string BanText(Sanctions ban) =>
        (ban.BannedUntil >= Sanctions.Forever ? "You're banned for good" : $"You're banned until {ban.BannedUntil:yyyy-MM-dd HH:mm} UTC")
        + (string.IsNullOrEmpty(ban.BanReason) ? "." : ": " + ban.BanReason);

    /// <summary>A player kicked out of the world within the hour, or any player at a world staff closed, is refused
    /// at its door; true when refused.</summary>
    private bool KeptOut(Session s, string world)
    {
        if (_worlds.All.FirstOrDefault(w => w.Name == world) is not { } w) return false;
        if (w.KickedOut.GetValueOrDefault(s.Account.Name) > DateTimeOffset.UtcNow) Send(s, JoinWorldResult.Failed(JoinStatus.KickedOut));
        else if (w.Closed && Rank(s) == StaffRole.Player) Send(s, JoinWorldResult.Failed(JoinStatus.NoEntry));
        else return false;
        return true;
    }

    /// <summary>The role behind the player: a persona's is its staff account's.</summary>
    private static StaffRole Rank(Session p) => (p.Account.PersonaOf ?? p.Account).Role;

    /// <summary>A ghost is seen only by themselves and by those they don't outrank.</summary>
    private static bool Sees(Session viewer, Session p) => viewer == p || !p.Ghost || !StaffRules.Outranks(Rank(p), Rank(viewer));

    /// <summary>A jailed player goes to the jail whatever world they ask for.</summary>
    private static string JailOr(Account account, string world) =>
        account.Sanctions.IsJailed(DateTimeOffset.UtcNow) ? WorldNames.Jail : world;

    private static bool Frozen(Session p) => p.FrozenUntilMs > Time.GetTicksMsec();

    /// <summary>A muted player's chat is refused; true when it was.</summary>
    private bool Muted(Session s, uint sequence)
    {
        if (!s.Account.Sanctions.IsQuiet(DateTimeOffset.UtcNow)) return false;
        Send(s, new ActionRejected(sequence, RejectReason.Muted));
        return true;
    }

    /// <summary>A line the account said, where ("megaphone", "to NAME" or the world's name), for /chatlog.</summary>
    public static void LogChat(Account account, string where, string text)
    {
        account.ChatLog.Add(new ChatLogLine(DateTimeOffset.UtcNow, Cut(where, StaffChatLog.MaxWhereChars),
            Cut(text, StaffChatLog.MaxTextChars)));
        if (account.ChatLog.Count > StaffRules.MaxChatLog) account.ChatLog.RemoveAt(0);
    }

    /// <summary>A row of the account's history; the same thing again in the same place folds into the last row.</summary>
    private static void Log(Account account, string kind, string world, string note)
    {
        var now = DateTimeOffset.UtcNow;
        note = Cut(note, StaffHistory.MaxNoteChars);
        if (account.History.Count > 0 && account.History[^1] is { } last && last.Kind == kind && last.World == world
            && last.Note == note && last.Times < ushort.MaxValue)
            account.History[^1] = last with { At = now, Times = (ushort)(last.Times + 1) };
        else account.History.Add(new HistoryRow(now, now, world, kind, 1, Array.Empty<HistoryItem>(), note));
        if (account.History.Count > StaffRules.MaxHistory) account.History.RemoveAt(0);
    }

    private static string Cut(string text, int max) => text.Length <= max ? text : text[..max];

    private Session OnlineAs(Account account) => _sessions.Values.FirstOrDefault(p => p.Account == account);

    private IEnumerable<Session> OnlineStaff => _sessions.Values.Where(p => p.Account?.Role >= StaffRole.Helper);

    private void Reply(Session s, string text) =>
        Send(s, new SystemMessage(SystemMessageKind.StaffReply, Cut(text, SystemMessage.MaxChars)));

    /// <summary>The open reports, the newest last, with what the reported player said before each.</summary>
    private StaffReports Reports(bool open) => new(open, PlayerReports.Where(r => !_closedReports.Contains(r.Number))
        .TakeLast(StaffReports.MaxReports).Select(r =>
        {
            var target = _accounts.Find(r.Target);
            var online = target is null ? null : OnlineAs(target);
            var chat = string.Join(" / ", target?.ChatLog.Where(l => l.At <= r.At).TakeLast(5).Select(l => l.Text) ?? []);
            return new ReportEntry(r.Number, r.Target, r.Reporter, Cut(r.Reason, 200), r.World,
                (uint)(DateTime.UtcNow - r.At).TotalMinutes, chat.Length <= StaffReports.MaxChat ? chat : chat[^StaffReports.MaxChat..],
                online is not null, online?.World?.Name ?? "");
        }).ToList());

    /// <summary>A staff command: the Core's StaffRules say who may use it and on whom, and its limits.</summary>
    private void Command(Session s, uint sequence, StaffCommandRequest c)
    {
        // A staffer in a persona's disguise keeps their own role.
        var me = s.Account.PersonaOf ?? s.Account;
        void Refuse(RejectReason reason) => Send(s, new ActionRejected(sequence, reason));
        // A world's owner may kick, pull and kill the plain players in it (ChatHelp's "In your own world").
        bool owner = me.Role < StaffRules.Needs(c.Command) && s.World?.Realm?.Owns(me.Name) == true
            && c.Command is StaffCommand.Kick or StaffCommand.Pull or StaffCommand.Kill or StaffCommand.PullAll or StaffCommand.KillAll;
        if (me.Role < StaffRules.Needs(c.Command) && !owner) { Refuse(RejectReason.NotStaff); return; }
        bool Below(Account a) => owner ? a.Role == StaffRole.Player : StaffRules.Outranks(me.Role, a.Role);
        Account target = null;
        Session online = null;
        if (StaffRules.HasTarget(c.Command))
        {
            if (_accounts.Find(c.Target) is not { } found) { Refuse(RejectReason.NoSuchPlayer); return; }
            if (!Below(found)) { Refuse(RejectReason.TargetOutranks); return; }
            target = found;
            online = OnlineAs(target);
            if (owner && online?.World != s.World) { Refuse(RejectReason.FriendOffline); return; }
        }
        var now = DateTimeOffset.UtcNow;
        var here = s.World?.Name ?? "";
        string text = Cut(c.Text.Trim(), StaffRules.MaxReasonChars);
        // The commands that act on a player in a world need them online and in one.
        bool Away()
        {
            if (online?.World is not null) return false;
            Refuse(RejectReason.FriendOffline);
            return true;
        }
        void Sanction(string kind, string note)
        {
            Log(target, "staff." + kind, online?.World?.Name ?? "", $"by {me.Name}" + (note.Length > 0 ? ": " + note : ""));
        }
        switch (c.Command)
        {
            case StaffCommand.Mute:
            {
                uint minutes = c.Number == 0 ? StaffRules.DefaultMuteMinutes : c.Number;
                if (minutes > (me.Role == StaffRole.Helper ? StaffRules.HelperMaxMuteMinutes : StaffRules.MaxMuteMinutes))
                { Refuse(RejectReason.InvalidCommand); return; }
                target.Sanctions = target.Sanctions with { MutedUntil = now.AddMinutes(minutes) };
                Sanction("mute", $"{minutes} min {text}".Trim());
                if (online is not null) Send(online, new SystemMessage(SystemMessageKind.Info, $"You're muted for {minutes} minutes."));
                Reply(s, $"Muted {target.Name} for {minutes} minutes.");
                break;
            }
            case StaffCommand.Unmute:
                target.Sanctions = target.Sanctions with { MutedUntil = null };
                Sanction("unmute", "");
                if (online is not null) Send(online, new SystemMessage(SystemMessageKind.Info, "You can chat again."));
                Reply(s, $"Unmuted {target.Name}.");
                break;
            case StaffCommand.Warn:
                if (online is null) { Refuse(RejectReason.FriendOffline); return; }
                text = text.Length > 0 ? text : "Please follow the rules.";
                Sanction("warn", text);
                Send(online, new SystemMessage(SystemMessageKind.Warning, "A moderator warns you: " + text));
                Reply(s, $"Warned {target.Name}.");
                break;
            case StaffCommand.Kick:
            {
                if (Away()) return;
                var world = online.World.Name;
                online.World.KickedOut[target.Name] = now + KickedFor;
                Sanction("kick", "");
                Send(online, new SystemMessage(SystemMessageKind.Info, $"You were kicked out of {world} for an hour."));
                LeaveWorld(online);
                Send(online, new LeftWorld(LeftWorldReason.Kicked));
                Reply(s, $"Kicked {target.Name} out of {world}.");
                break;
            }
            case StaffCommand.Freeze:
            {
                uint seconds = c.Number == 0 ? StaffRules.DefaultFreezeSeconds : c.Number;
                if (seconds > StaffRules.MaxFreezeSeconds) { Refuse(RejectReason.InvalidCommand); return; }
                if (Away()) return;
                online.FrozenUntilMs = Time.GetTicksMsec() + seconds * 1000UL;
                Sanction("freeze", $"{seconds} s");
                Send(online, new PlayerFrozen((ushort)seconds));
                Reply(s, $"Froze {target.Name} for {seconds} seconds.");
                break;
            }
            case StaffCommand.Pull:
            case StaffCommand.Summon:
                if (Away()) return;
                if (s.World is null || c.Command == StaffCommand.Pull && online.World != s.World)
                { Refuse(RejectReason.FriendOffline); return; }
                Sanction(c.Command == StaffCommand.Pull ? "pull" : "summon", "");
                GoTo(online, here, (s.Body.State.X, s.Body.State.Y), $"A moderator brought you to {here}.");
                Reply(s, $"Brought {target.Name} to you.");
                break;
            case StaffCommand.WarpTo:
                if (Away()) return;
                GoTo(s, online.World.Name, (online.Body.State.X, online.Body.State.Y), $"Going to {target.Name} in {online.World.Name}…");
                break;
            case StaffCommand.Kill:
                if (Away()) return;
                Sanction("kill", "");
                online.Body.Respawn(online.World.Grid);
                Reply(s, $"Sent {target.Name} back to the door.");
                break;
            case StaffCommand.PullAll:
            case StaffCommand.KillAll:
                if (s.World is null) { Refuse(RejectReason.InvalidCommand); return; }
                foreach (var p in InWorld(s.World).Where(p => p != s && Below(p.Account)))
                    if (c.Command == StaffCommand.PullAll) p.Body.TeleportTo(s.Body.State.X, s.Body.State.Y);
                    else p.Body.Respawn(s.World.Grid);
                Reply(s, c.Command == StaffCommand.PullAll ? "Brought everyone here to you." : "Sent everyone here back to the door.");
                break;
            case StaffCommand.Jail:
                if (c.Number is 0 or > StaffRules.MaxJailMinutes) { Refuse(RejectReason.InvalidCommand); return; }
                target.Sanctions = target.Sanctions with { JailedUntil = now.AddMinutes(c.Number) };
                Sanction("jail", $"{c.Number} min");
                if (online?.World is not null && online.World.Name != WorldNames.Jail)
                    Transfer(online, WorldNames.Jail, $"You're jailed for {c.Number} minutes.");
                Reply(s, $"Jailed {target.Name} for {c.Number} minutes.");
                break;
            case StaffCommand.Unjail:
                target.Sanctions = target.Sanctions with { JailedUntil = null };
                Sanction("unjail", "");
                if (online?.World?.Name == WorldNames.Jail) Transfer(online, WorldNames.Start, "You're out of jail.");
                Reply(s, $"Let {target.Name} out of jail.");
                break;
            case StaffCommand.Ban:
            case StaffCommand.BanPc:
            {
                if (c.Number > StaffRules.MaxBanHours) { Refuse(RejectReason.InvalidCommand); return; }
                var until = c.Number == 0 ? Sanctions.Forever : now.AddHours(c.Number);
                target.Sanctions = target.Sanctions with { BannedUntil = until, BanReason = text };
                if (c.Command == StaffCommand.BanPc)
                    foreach (var device in target.Devices) _bannedDevices[device] = new Sanctions(BannedUntil: until, BanReason: text);
                Sanction(c.Command == StaffCommand.Ban ? "ban" : "banpc", $"{(c.Number == 0 ? "perm" : c.Number + " h")} {text}".Trim());
                foreach (var p in _sessions.Values.Where(p => p.Account == target
                             || c.Command == StaffCommand.BanPc && p.Account is not null && target.Devices.Contains(p.Device)).ToList())
                {
                    Send(p, new ServerNotice(NoticeCode.Kicked, BanText(target.Sanctions)));
                    Close(p);
                }
                Reply(s, c.Command == StaffCommand.Ban ? $"Banned {target.Name}." : $"Banned {target.Name} and their computers.");
                break;
            }
            case StaffCommand.Unban:
                target.Sanctions = target.Sanctions with { BannedUntil = null, BanReason = null };
                foreach (var device in target.Devices) _bannedDevices.Remove(device);
                Sanction("unban", "");
                Reply(s, $"Unbanned {target.Name}.");
                break;
            case StaffCommand.Role:
            {
                var role = (StaffRole)c.Number;
                if (!Enum.IsDefined(role) || !StaffRules.Outranks(me.Role, role)) { Refuse(RejectReason.InvalidCommand); return; }
                target.Role = role;
                Sanction("role", role.ToString());
                if (online is not null)
                {
                    if (role == StaffRole.Player) Send(online, new SystemMessage(SystemMessageKind.Info, "You're a player again."));
                    else Send(online, new Promoted(role));
                    Respawn(online);
                }
                Reply(s, $"{target.Name} is now a {role}.");
                break;
            }
            case StaffCommand.Notice:
                foreach (var p in _sessions.Values.Where(p => p.Account is not null))
                    Send(p, new SystemMessage(SystemMessageKind.StaffNotice, text));
                break;
            case StaffCommand.Restart:
                if (c.Number > StaffRules.MaxRestartMinutes) { Refuse(RejectReason.InvalidCommand); return; }
                foreach (var p in _sessions.Values.Where(p => p.Account is not null))
                {
                    Send(p, new RestartSoon((ushort)(c.Number * 60)));
                    Send(p, new SystemMessage(SystemMessageKind.Notice,
                        c.Number == 0 ? "The restart is off." : $"The server restarts in {c.Number} minutes."));
                }
                break;
            case StaffCommand.Bugs:
                Reply(s, BugReports.Count == 0 ? "No bug reports." : string.Join("\n", BugReports
                    .TakeLast(c.Number == 0 ? StaffRules.DefaultBugs : (int)c.Number).Select(b => $"#{b.Number} {b.Kind}: {b.What}")));
                break;
            case StaffCommand.Helped:
                if (!MarkBugHelped(c.Number)) { Refuse(RejectReason.NothingThere); return; }
                Reply(s, $"Bug report #{c.Number} marked as helping.");
                break;
            case StaffCommand.Give:
                // A weighed item (a fish) comes one at a time, each weighing what its tier runs to.
                if ((_items.Get(text) is { Fish: { } tier } fish && target.Inventory is not null
                        ? Give(target.Inventory.Copy(), Enumerable.Range(0, (int)c.Number).Select(_ => new ItemStack(fish.Id, 1, FishWeightOf(tier, _random))), new())
                        : target.Inventory?.PlanAdd(text, (int)c.Number)) is not { } added) { Refuse(RejectReason.InvalidCommand); return; }
                Sanction("give", $"{c.Number} {text}");
                ChangeBag(target, online, added);
                Reply(s, $"Gave {target.Name} {c.Number} {_items.Get(text).Name}.");
                break;
            case StaffCommand.Take when text.Equals("gems", StringComparison.OrdinalIgnoreCase):
                if (c.Number == 0 || c.Number > target.Gems) { Refuse(RejectReason.InvalidQuantity); return; }
                target.Gems -= c.Number;
                Sanction("take", $"{c.Number} gems");
                if (online is not null) Send(online, new GemBalance(target.Gems));
                Reply(s, $"Took {c.Number} gems from {target.Name}.");
                Send(s, InfoOf(target));
                break;
            case StaffCommand.Take:
            {
                var slot = target.Inventory?.Snapshot().FirstOrDefault(x => x.Stack is { } st
                    && (st.ItemId.Equals(text, StringComparison.OrdinalIgnoreCase)
                        || _items.Get(st.ItemId)?.Name.Equals(text, StringComparison.OrdinalIgnoreCase) == true));
                int count = (int)Math.Min(c.Number, (uint)(slot?.Stack?.Quantity ?? 0));
                if (slot?.Stack is not { } stack || target.Inventory.PlanRemove(slot.Value.Slot, count) is not { } taken)
                { Refuse(RejectReason.NothingThere); return; }
                Sanction("take", $"{count} {stack.ItemId}");
                ChangeBag(target, online, new[] { taken });
                Reply(s, $"Took {count} {_items.Get(stack.ItemId)?.Name ?? stack.ItemId} from {target.Name}.");
                Send(s, InfoOf(target));
                break;
            }
            case StaffCommand.Who:
                Reply(s, "Online: " + string.Join(", ", _sessions.Values.Where(p => p.Account is not null)
                    .Select(p => p.Account.Name + (p.World is null ? "" : $" ({p.World.Name})"))));
                break;
            case StaffCommand.WorldInfo:
                if (s.World is null) { Refuse(RejectReason.InvalidCommand); return; }
                Reply(s, $"{here}: {s.World.Players.Count} here ({string.Join(", ", s.World.Players.Select(p => p.Account.Name))}).");
                break;
            case StaffCommand.Reports:
                Send(s, Reports(open: true));
                break;
            case StaffCommand.CloseReport:
                if (PlayerReports.All(r => r.Number != c.Number) || !_closedReports.Add(c.Number)) { Refuse(RejectReason.NothingThere); return; }
                Log(me, "staff.closereport", here, "#" + c.Number);
                foreach (var staff in OnlineStaff) Send(staff, Reports(open: false));
                Reply(s, $"Closed report #{c.Number}.");
                break;
            case StaffCommand.GoReport:
            {
                if (PlayerReports.FirstOrDefault(r => r.Number == c.Number && !_closedReports.Contains(r.Number)) is not { } report)
                { Refuse(RejectReason.NothingThere); return; }
                var world = (_accounts.Find(report.Target) is { } reported ? OnlineAs(reported)?.World?.Name : null) ?? report.World;
                if (world.Length == 0) { Refuse(RejectReason.FriendOffline); return; }
                if (world != here) GoTo(s, world, null, $"Going to report #{report.Number} in {world}…");
                break;
            }
            case StaffCommand.History:
            {
                int count = (int)Math.Min(c.Number == 0 ? StaffRules.DefaultHistory : c.Number, StaffRules.MaxHistory);
                var rows = target.History.TakeLast(count).Reverse().ToList();
                Send(s, new StaffHistory(target.Name, (ushort)rows.Count, target.History.Count > count, rows));
                break;
            }
            case StaffCommand.ChatLog:
            {
                int count = (int)Math.Min(c.Number == 0 ? StaffRules.DefaultChatLog : c.Number, StaffRules.MaxChatLog);
                Send(s, new StaffChatLog(target.Name, target.ChatLog.Count > count, target.ChatLog.TakeLast(count).ToList()));
                break;
            }
            case StaffCommand.Alts:
                Send(s, new StaffAlts(target.Name, AltsOf(target).Select(a => new AltEntry(a.Name, true, false,
                    a.Sanctions.IsBanned(now), OnlineAs(a) is not null)).ToList()));
                break;
            case StaffCommand.Worlds:
            {
                var (worlds, areaLocks, areaWorlds) = LocksOf(target);
                Send(s, new StaffWorlds(target.Name, worlds, areaLocks, areaWorlds));
                break;
            }
            case StaffCommand.Inv:
                Send(s, InfoOf(target));
                break;
            case StaffCommand.Case:
                Send(s, CaseOf(target));
                break;
            case StaffCommand.Ghost:
                s.Ghost = !s.Ghost;
                Appear(s);
                Reply(s, s.Ghost ? "You're a ghost: nobody below you sees you." : "You can be seen again.");
                break;
            case StaffCommand.Fly:
                if (s.World is null || s.EnterTick != 0) { Refuse(RejectReason.InvalidCommand); return; }
                s.Body.Flying = !s.Body.Flying;
                Send(s, GearOf(s, Gear.From(_items, s.Account.Worn)));
                Reply(s, s.Body.Flying ? "You fly: jump rises, down sinks." : "You walk again.");
                break;
            case StaffCommand.Bypass:
                s.Bypass = !s.Bypass;
                if (s.World is not null && s.EnterTick == 0) SendGatePasses(s);
                Reply(s, s.Bypass ? "Locks don't stop you now." : "Locks stop you again.");
                break;
            case StaffCommand.HideStatus:
                s.Account.StatusHidden = !s.Account.StatusHidden;
                s.Account.SeenAt = now;
                FriendsChanged(s.Account, null);
                foreach (var friend in s.Account.Friends) if (OnlineAs(friend) is { } fs) Send(fs, FriendsOf(friend));
                Reply(s, s.Account.StatusHidden ? "Your friends see you offline." : "Your friends see you online again.");
                break;
            case StaffCommand.Reveal:
            case StaffCommand.Unreveal:
            {
                bool reveal = c.Command == StaffCommand.Reveal;
                me.Hidden = !reveal;
                if (reveal && s.Ghost) { s.Ghost = false; Appear(s); }
                Respawn(s);
                if (reveal && s.World is { } world && s.EnterTick == 0)
                {
                    var (x, y) = ((int)Math.Max(0, s.Body.State.X), (int)Math.Max(0, s.Body.State.Y));
                    Broadcast(world, new RevealBurst((ushort)(x / TileGrid.TilePixels), (ushort)(y / TileGrid.TilePixels),
                        (byte)(x % TileGrid.TilePixels), (byte)(y % TileGrid.TilePixels)));
                }
                Reply(s, reveal ? $"Everyone sees you as {StaffRules.Shown(s.Account.Role)}." : "You're shown as a player.");
                break;
            }
            case StaffCommand.Grant:
            {
                if (AchievementRules.Get(text) is not { } won) { Refuse(RejectReason.InvalidCommand); return; }
                if (target.Progress.Achievements.Contains(won.Id)) { Reply(s, $"{target.Name} already has {won.Name}."); return; }
                target.Progress = target.Progress with
                {
                    Achievements = new HashSet<string>(target.Progress.Achievements) { won.Id },
                    Laurels = Math.Min(LaurelRules.MaxBalance, target.Progress.Laurels + won.Laurels),
                };
                Sanction("grant", won.Id);
                if (online is not null)
                {
                    Send(online, new AchievementUnlocked(won.Id));
                    Send(online, new LaurelBalance((uint)target.Progress.Laurels));
                }
                Reply(s, $"Granted {won.Name} to {target.Name}.");
                break;
            }
            case StaffCommand.Rename:
            {
                if (!AccountNames.IsValid(text) || NameFilter.IsOffensive(text) || _accounts.Find(text) is { } taken && taken != target)
                { Refuse(RejectReason.InvalidCommand); return; }
                var old = target.Name;
                _accounts.Rename(target, text);
                // What the old name owned in the worlds is the new name's.
                string Now(string name) => string.Equals(name, old, StringComparison.OrdinalIgnoreCase) ? text : name;
                foreach (var w in _worlds.All)
                {
                    foreach (var l in w.Locks.Values)
                    {
                        l.Owner = Now(l.Owner);
                        for (int i = 0; i < l.Access.Count; i++) l.Access[i] = Now(l.Access[i]);
                    }
                    foreach (var v in w.Vends.Values) v.Owner = Now(v.Owner);
                    foreach (var b in w.Boards.Values) b.Owner = Now(b.Owner);
                    foreach (var t in w.Towers.Values) t.Owner = Now(t.Owner);
                }
                Sanction("rename", $"{old} to {text}");
                if (online is not null)
                {
                    Send(online, new SystemMessage(SystemMessageKind.Info, $"An admin renamed you to {text}."));
                    Respawn(online);
                }
                Reply(s, $"Renamed {old} to {text}.");
                break;
            }
            case StaffCommand.Lock:
            case StaffCommand.Unlock:
                if (s.World is null) { Refuse(RejectReason.InvalidCommand); return; }
                s.World.Closed = c.Command == StaffCommand.Lock;
                Log(me, "staff." + StaffRules.Word(c.Command), here, "");
                Reply(s, s.World.Closed ? $"{here} is closed: players can't come in." : $"{here} is open again.");
                break;
            case StaffCommand.UnlockWorld:
            {
                if (s.World is not { } world) { Refuse(RejectReason.InvalidCommand); return; }
                if (world.Realm is not { } realm) { Reply(s, $"{here} has no world lock."); return; }
                world.Locks.Remove(realm.At);
                Broadcast(world, world.Change(realm.At, TileLayer.Foreground, null));
                Broadcast(world, new LockRemoved((ushort)realm.At.X, (ushort)realm.At.Y));
                SendWorldAccess(world);
                Log(me, "staff.unlockworld", here, realm.Owner);
                if (_accounts.Find(realm.Owner) is { } owned) Log(owned, "staff.unlockworld", here, $"by {me.Name}");
                Reply(s, $"Took {realm.Owner}'s world lock off {here}.");
                break;
            }
            case StaffCommand.WorldMode:
            {
                if (s.World is null || c.Number > 2) { Refuse(RejectReason.InvalidCommand); return; }
                s.World.Mode = c.Number;
                var mode = c.Number switch { 1 => "protected: only staff build here", 2 => "without locks: none can be placed", _ => "back to normal" };
                Log(me, "staff.worldmode", here, mode);
                Broadcast(s.World, new SystemMessage(SystemMessageKind.Info, $"{here} is {mode}."));
                break;
            }
            case StaffCommand.ClearSign:
            {
                const float reach = SharedRules.ReachPixels + ReachSlack;
                // The square of a tile's distance from the body.
                float Apart(TileCoord t) => MathF.Pow(t.X * TileGrid.TilePixels + 16f - s.Body.State.X, 2) + MathF.Pow(t.Y * TileGrid.TilePixels + 16f - s.Body.State.Y, 2);
                if ((s.EnterTick == 0 ? s.World : null) is not { } world) { Refuse(RejectReason.InvalidCommand); return; }
                if (world.Texts.Keys.Where(t => _items.Get(world.Grid.Get(t)) is { Text: TileTextKind.Sign } && Apart(t) <= reach * reach)
                        .OrderBy(Apart).Select(t => (TileCoord?)t).FirstOrDefault() is not { } sign)
                { Reply(s, "There's no sign within your reach."); return; }
                Log(me, "staff.clearsign", here, world.Texts[sign]);
                world.Texts.Remove(sign);
                Broadcast(world, new TileText((ushort)sign.X, (ushort)sign.Y, ""));
                Reply(s, "Cleared the sign.");
                break;
            }
            case StaffCommand.Persona:
                if (!AccountNames.IsValid(text) || NameFilter.IsOffensive(text) || _accounts.Find(text) is not null)
                { Refuse(RejectReason.InvalidCommand); return; }
                Log(me, "staff.persona", here, text);
                SwitchTo(s, _accounts.NewPersona(text, me));
                break;
            case StaffCommand.Disguise:
            {
                var persona = text.Length == 0 ? me.Personas.Count == 1 ? me.Personas[0] : null
                    : me.Personas.FirstOrDefault(p => string.Equals(p.Name, text, StringComparison.OrdinalIgnoreCase));
                if (persona is null) { Refuse(text.Length == 0 ? RejectReason.InvalidCommand : RejectReason.NoSuchPlayer); return; }
                SwitchTo(s, persona);
                break;
            }
            case StaffCommand.Undisguise:
                if (s.Account == me) { Reply(s, "You aren't in disguise."); return; }
                SwitchTo(s, me);
                break;
            case StaffCommand.Personas:
                Reply(s, me.Personas.Count == 0 ? "No personas yet: /persona NAME makes one."
                    : "Your personas: " + string.Join(", ", me.Personas.Select(p => p.Name)));
                break;
            case StaffCommand.Stats:
            {
                var players = _sessions.Values.Where(p => p.Account is not null).ToList();
                Reply(s, $"{players.Count} online, {players.Count(p => p.World is not null)} in {_worlds.All.Count(w => w.Players.Count > 0)} worlds; "
                    + $"{_accounts.All.Count()} accounts ({_accounts.All.Count(a => a.Sanctions.IsBanned(now))} banned); {_worlds.All.Count()} worlds; "
                    + $"{PlayerReports.Count(r => !_closedReports.Contains(r.Number))} open reports, {BugReports.Count} bug reports.");
                break;
            }
            case StaffCommand.Suspects:
            {
                // Accounts that share a computer with a banned one and are not banned themselves.
                var suspects = _accounts.All.Where(a => !a.Sanctions.IsBanned(now))
                    .Select(a => (a.Name, Banned: AltsOf(a).Where(o => o.Sanctions.IsBanned(now)).Select(o => o.Name).ToList()))
                    .Where(a => a.Banned.Count > 0).ToList();
                Reply(s, suspects.Count == 0 ? "No suspects: nobody shares a computer with a banned account."
                    : "Suspects: " + string.Join(", ", suspects.Select(a => $"{a.Name} (with {string.Join(", ", a.Banned)})")));
                break;
            }
            case StaffCommand.Watch:
                if (Away()) return;
                Log(me, "staff.watch", here, target.Name);
                if (!s.Ghost) { s.Ghost = true; Appear(s); }
                bool tailing = s.Watching is not null;
                s.Watching = target;
                Reply(s, $"Watching {target.Name} as a ghost, from world to world. /unwatch {target.Name} stops.");
                GoTo(s, online.World.Name, (online.Body.State.X, online.Body.State.Y), $"Going to {target.Name} in {online.World.Name}…");
                if (!tailing) Tail(s);
                break;
            case StaffCommand.Unwatch:
                if (s.Watching != target) { Reply(s, $"You aren't watching {target.Name}."); return; }
                s.Watching = null;
                Reply(s, $"Stopped watching {target.Name}." + (s.Ghost ? " You're still a ghost: /ghost shows you." : ""));
                break;
            case StaffCommand.Back:
                if (Away()) return;
                if (online.Back is not { } back) { Reply(s, $"{target.Name} wasn't moved by staff."); return; }
                Sanction("back", back.World);
                GoTo(online, back.World, (back.X, back.Y), $"A moderator sent you back to {back.World}.");
                Reply(s, $"Sent {target.Name} back.");
                break;
            default:
                Reply(s, $"/{StaffRules.Word(c.Command)} does nothing on this server.");
                return;
        }
    }

    /// <summary>The players the ghost outranks lose or get back its body.</summary>
    private void Appear(Session s)
    {
        if (s.World is not { } world || s.EnterTick != 0) return;
        foreach (var p in InWorld(world).Where(p => p != s && StaffRules.Outranks(Rank(s), Rank(p))))
            Send(p, s.Ghost ? new PlayerDespawned(s.PlayerId) : Spawned(s));
    }

    /// <summary>Everyone in the world who sees the player gets them spawned again: a known id takes its new name and role.</summary>
    private void Respawn(Session p)
    {
        if (p.World is not { } world || p.EnterTick != 0) return;
        foreach (var o in InWorld(world).Where(o => Sees(o, p)))
            Send(o, o == p ? Spawned(p) with { Role = p.Account.Role } : Spawned(p));
    }

    /// <summary>The client logs in again as the account, by a token of one use, and goes on to the same world.</summary>
    private void SwitchTo(Session s, Account account) =>
        Send(s, new AccountSwitch(_accounts.Remember(account), account.Name, s.World?.Name ?? ""));

    /// <summary>A move by staff: to the spot in this world, else to the world and then the spot; /back returns.</summary>
    private void GoTo(Session s, string world, (float X, float Y)? at, string why)
    {
        if (s.World is not null && s.EnterTick == 0) s.Back = (s.World.Name, s.Body.State.X, s.Body.State.Y);
        if (s.World?.Name == world)
        {
            if (at is { } spot) s.Body.TeleportTo(spot.X, spot.Y);
            return;
        }
        Transfer(s, world, why);
        if (at is { } there) PutAt(s, world, there.X, there.Y, 50);
    }

    /// <summary>Once the player is in the world the body goes to the spot; given up after ten seconds.</summary>
    private void PutAt(Session s, string world, float x, float y, int tries)
    {
        if (tries == 0 || !_sessions.ContainsKey(s.Peer)) return;
        if (s.World?.Name == world && s.EnterTick == 0) s.Body.TeleportTo(x, y);
        else GetTree().CreateTimer(0.2).Timeout += () => PutAt(s, world, x, y, tries - 1);
    }

    /// <summary>Each second of a /watch: the watcher follows the player into the world they went to.</summary>
    private void Tail(Session s)
    {
        if (s.Watching is not { } target || !_sessions.ContainsKey(s.Peer)) return;
        if (s.World is not null && s.EnterTick == 0 && OnlineAs(target)?.World is { } there && there != s.World)
            Transfer(s, there.Name, $"Following {target.Name} to {there.Name}…");
        GetTree().CreateTimer(1.0).Timeout += () => Tail(s);
    }

    /// <summary>Tells the player where they go, takes them out of their world and sends them there.</summary>
    private void Transfer(Session p, string world, string why)
    {
        Send(p, new SystemMessage(SystemMessageKind.Info, why));
        Send(p, new WorldTransfer(world));
        LeaveWorld(p);
        Send(p, new LeftWorld(LeftWorldReason.Moved));
    }

    private void ChangeBag(Account target, Session online, IReadOnlyList<SlotChange> changes)
    {
        if (online is not null) ChangeInventory(online, changes);
        else
        {
            target.Inventory.Apply(changes);
            target.InventoryRevision++;
        }
    }

    private StaffPlayerInfo InfoOf(Account a)
    {
        var online = OnlineAs(a);
        var (worlds, areaLocks, areaWorlds) = LocksOf(a);
        return new StaffPlayerInfo(a.Name, online is not null, online?.World?.Name ?? "", a.Gems,
            a.Inventory?.Snapshot().ToList() ?? new List<SlotChange>(), worlds, areaLocks, areaWorlds);
    }

    /// <summary>The worlds whose world lock the account owns, how many smaller locks it owns and in which worlds.</summary>
    private (List<string> Worlds, ushort AreaLocks, List<string> AreaWorlds) LocksOf(Account a)
    {
        var areas = _worlds.All.SelectMany(w => w.Locks.Values.Where(l => !l.Realm && l.Owns(a.Name)).Select(_ => w.Name)).ToList();
        return (_worlds.All.Where(w => w.Realm?.Owns(a.Name) == true).Select(w => w.Name).ToList(), (ushort)areas.Count,
            areas.Distinct().ToList());
    }

    /// <summary>The other accounts seen on the account's computers.</summary>
    private IEnumerable<Account> AltsOf(Account a) =>
        _accounts.All.Where(o => o != a && o.Devices.Overlaps(a.Devices)).Take(StaffAlts.MaxAccounts);

    /// <summary>The account and those sharing a computer with it, out to two steps; what it did and said.</summary>
    private StaffCase CaseOf(Account a)
    {
        var now = DateTimeOffset.UtcNow;
        var nodes = new List<Account> { a };
        var depth = new List<byte> { 0 };
        var links = new List<CaseLink>();
        for (int i = 0; i < nodes.Count && nodes.Count < StaffCase.MaxNodes; i++)
            if (depth[i] < 2)
                foreach (var alt in AltsOf(nodes[i]))
                {
                    int at = nodes.IndexOf(alt);
                    if (at < 0)
                    {
                        if (nodes.Count == StaffCase.MaxNodes) break;
                        nodes.Add(alt);
                        depth.Add((byte)(depth[i] + 1));
                        at = nodes.Count - 1;
                    }
                    if (at > i && links.Count < StaffCase.MaxLinks) links.Add(new CaseLink((ushort)i, (ushort)at, CaseLinkKind.Computer));
                }
        string Line(string text) => Cut(text, StaffCase.MaxLineChars);
        var evidence = nodes.Skip(1).Where(n => n.Sanctions.IsBanned(now))
            .Select(n => Line($"Same computer as banned {n.Name}")).Take(StaffCase.MaxLines).ToList();
        var timeline = a.History.Where(r => r.Kind.StartsWith("staff.")).TakeLast(StaffCase.MaxLines)
            .Select(r => Line($"{r.At:yyyy-MM-dd HH:mm} {r.Kind[6..]} {r.Note}".Trim())).ToList();
        var online = OnlineAs(a);
        var account = Line($"{a.Role} · {(online is null ? "offline" : "online" + (online.World is null ? "" : " in " + online.World.Name))}"
            + (a.Sanctions.IsBanned(now) ? " · banned" : "") + (a.Sanctions.IsQuiet(now) ? " · muted" : ""));
        var chat = a.ChatLog.TakeLast(StaffCase.MaxLines).Select(l => Line($"{l.Where}: {l.Text}")).ToList();
        return new StaffCase(a.Name, nodes.Select((n, i) => new CaseNode(n.Name, depth[i], n.Sanctions.IsBanned(now),
            OnlineAs(n) is not null, n.Role >= StaffRole.Helper)).ToList(), links, evidence, timeline, account, chat);
    }
}
