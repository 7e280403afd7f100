/*
 * Turns protocol messages into byte frames and back, for both directions. Encode writes a header
 * of version, type code and sequence, then lets the message write its own body, and refuses frames
 * over the size limit for that direction. DecodeFromClient and DecodeFromServer share one Decode
 * path. They differ only in the size limit and in which per-direction table maps a type code to a
 * body reader. Decode never throws for bad input that surfaces as a ProtocolException. It reports
 * the outcome as a DecodeResult, whose Envelope carries the sequence from the header together with
 * the parsed body.
 */
namespace Talvizo.Core.Protocol;

/// <summary>A message body plus the sequence number its sender stamped on it. The
/// sequence travels in the frame header (`WriteBody` doesn't write it — the header does).</summary>
public readonly record struct Envelope<TMessage>(uint Sequence, TMessage Message);

/// <summary>What came of decoding one frame: the envelope when it worked, otherwise the
/// reason, together with the version the peer announced and a detail for the log.</summary>
public readonly record struct DecodeResult<TMessage>(
    Envelope<TMessage>? Envelope, DecodeError Error, ushort PeerVersion, string? Detail) where TMessage : class
{
    /// <summary>
    /// True only for the one Decode return that also sets Envelope, so callers can test Ok before
    /// reading Envelope.
    /// </summary>
    public bool Ok => Error == DecodeError.None;
}

/// <summary>The one place the frame header and every message body are written and read,
/// for both directions. One manifest of every message beats the client and server each
/// keeping their own copy.</summary>
public static class MessageCodec
{
    /// <summary>
    /// Used by both sides. The optional version argument lets a caller stamp a header version other
    /// than the current ProtocolConstants.Version.
    /// </summary>
    public static byte[] Encode(IMessage message, uint sequence, ushort version = ProtocolConstants.Version)
    {
        // The header field order (version, type code, sequence) must match the order Decode reads
        // them in. Reordering either side makes every frame decode as a version mismatch or a
        // wrong type.
        var w = new PacketWriter().U16(version).U16((ushort)message.Type).U32(sequence);
        // The body follows the header directly. Each message's WriteBody is the only writer of its
        // fields, and its static Read is expected to consume exactly what it wrote.
        message.WriteBody(w);
        // Bigger than the reader's limit is a bug, not a slow network.
        int limit = message is IServerMessage ? ProtocolConstants.MaxServerFrameBytes : ProtocolConstants.MaxClientFrameBytes;
        // The length checked includes the header, as does the receiver's limit in Decode. For
        // example, a client message whose header plus body exceeds MaxClientFrameBytes throws
        // here, so it is never sent only to be rejected as TooLarge on the other end. Any message
        // that is not an IServerMessage is held to the client limit.
        if (w.Length > limit)
            throw new InvalidOperationException($"{message.Type} frame of {w.Length} bytes exceeds the {limit}-byte limit.");
        // The returned array is the whole frame, header included, ready for the transport.
        return w.ToArray();
    }

    /// <summary>
    /// For the receiving server. Client frames get the client size limit, and only types with an
    /// arm in ReadClientBody produce a message.
    /// </summary>
    public static DecodeResult<IClientMessage> DecodeFromClient(ReadOnlySpan<byte> frame) =>
        Decode(frame, ProtocolConstants.MaxClientFrameBytes, ReadClientBody);

    /// <summary>
    /// For the receiving client. It uses the larger-or-different server limit and the
    /// ReadServerBody table, so a client-bound type arriving here parses while a server-bound one
    /// reports WrongDirection.
    /// </summary>
    public static DecodeResult<IServerMessage> DecodeFromServer(ReadOnlySpan<byte> frame) =>
        Decode(frame, ProtocolConstants.MaxServerFrameBytes, ReadServerBody);

    /// <summary>Checks the size, then the version, then the rest of the header, and hands
    /// the body to <paramref name="readBody"/>, which has to read it to the last byte.
    /// A version other than ours is reported before the type code is read, so a peer on
    /// another version is told apart from a broken frame.</summary>
    private static DecodeResult<TMessage> Decode<TMessage>(
        ReadOnlySpan<byte> frame, int maxBytes, BodyReader<TMessage> readBody) where TMessage : class
    {
        // Checked first, before anything is read, so an oversized frame is reported with
        // PeerVersion 0 even when its header would name another version. For example, a frame one
        // byte over maxBytes gives Detail "<length> bytes".
        if (frame.Length > maxBytes)
            return new DecodeResult<TMessage>(null, DecodeError.TooLarge, 0, $"{frame.Length} bytes");
        // Fewer than two bytes cannot hold the version field, so the version is still unknown and
        // PeerVersion stays 0.
        if (frame.Length < 2)
            return new DecodeResult<TMessage>(null, DecodeError.TooShort, 0, null);

        // The reader starts at the first header byte. Every read below advances the same reader
        // that the body reader and EnsureFullyConsumed later continue from.
        var r = new PacketReader(frame);
        // Only the version is read at this point. The earlier length check guarantees these two
        // bytes exist, even if the rest of the header does not.
        var version = r.ReadU16();
        // The version is checked ahead of the type code: another version may number its
        // types differently, and that has to read as a version mismatch rather than as a
        // broken packet.
        if (version != ProtocolConstants.Version)
            return new DecodeResult<TMessage>(null, DecodeError.VersionMismatch, version, null);
        // Once the version matches, the frame must also hold the type code and sequence. A short
        // frame is reported here as TooShort with the peer's version filled in, rather than
        // failing inside a read.
        if (frame.Length < ProtocolConstants.HeaderBytes)
            return new DecodeResult<TMessage>(null, DecodeError.TooShort, version, null);
        // The type code stays a raw number until it is checked against MessageType, so an unknown
        // code can be named in Detail.
        var raw = r.ReadU16();
        // The sequence is read before the type check, so a frame with an unknown type has still
        // been read up to the body.
        var sequence = r.ReadU32();
        // A code with no MessageType member is rejected before any body reader runs. For example,
        // a raw value of 999 with no matching member returns UnknownType with Detail "type 999".
        if (!Enum.IsDefined(typeof(MessageType), raw))
            return new DecodeResult<TMessage>(null, DecodeError.UnknownType, version, $"type {raw}");

        // After the IsDefined check, this cast always names a declared member.
        var message = (MessageType)raw;
        // Both body parsing and the leftover-byte check sit inside this block, so a
        // ProtocolException from either one becomes MalformedBody instead of escaping to the
        // caller.
        try
        {
            // The body reader starts right after the header and advances the shared reader through
            // the ref parameter.
            var body = readBody(message, ref r);
            // A defined type with no arm in this direction's table comes back as null. That covers
            // messages that only the other side sends, and any type left out of the table.
            if (body is null)
                return new DecodeResult<TMessage>(null, DecodeError.WrongDirection, version, message.ToString());
            // This runs only after the body parsed. Bytes left over past a complete body make the
            // frame invalid rather than being ignored.
            r.EnsureFullyConsumed();
            // The envelope pairs the header's sequence with the parsed body. PeerVersion here
            // always equals ProtocolConstants.Version, because other versions returned earlier.
            return new DecodeResult<TMessage>(new Envelope<TMessage>(sequence, body), DecodeError.None, version, null);
        }
        catch (ProtocolException ex)
        {
            // The exception's message becomes Detail for the log. Exceptions of other types are
            // not caught and reach the caller.
            return new DecodeResult<TMessage>(null, DecodeError.MalformedBody, version, ex.Message);
        }
    }

    /// <summary>
    /// The reader is passed by ref so reads made inside the body reader move the position that
    /// Decode then checks with EnsureFullyConsumed.
    /// </summary>
    private delegate TMessage BodyReader<TMessage>(MessageType type, ref PacketReader r);

    /// <summary>
    /// This is the client-to-server table. Each arm calls that message's static Read, which
    /// consumes its fields from the shared reader. Adding a client message requires an arm here;
    /// without one, a well-formed frame of that type decodes as WrongDirection.
    /// </summary>
    private static IClientMessage? ReadClientBody(MessageType type, ref PacketReader r) => type switch
    {
        MessageType.RegisterRequest => RegisterRequest.Read(ref r),
        MessageType.LoginRequest => LoginRequest.Read(ref r),
        MessageType.TokenLoginRequest => TokenLoginRequest.Read(ref r),
        MessageType.PathsRequest => PathsRequest.Read(ref r),
        MessageType.PathFollow => PathFollow.Read(ref r),
        MessageType.PathClaim => PathClaim.Read(ref r),
        MessageType.CustomizeRequest => CustomizeRequest.Read(ref r),
        MessageType.LockOnlyBlocksRequest => LockOnlyBlocksRequest.Read(ref r),
        MessageType.PingRequest => PingRequest.Read(ref r),
        MessageType.MoveInput => MoveInput.Read(ref r),
        MessageType.JoinWorldRequest => JoinWorldRequest.Read(ref r),
        MessageType.LeaveWorldRequest => LeaveWorldRequest.Read(ref r),
        MessageType.RequestChunk => RequestChunk.Read(ref r),
        MessageType.TileBreakRequest => TileBreakRequest.Read(ref r),
        MessageType.TilePlaceRequest => TilePlaceRequest.Read(ref r),
        MessageType.RequestInventory => RequestInventory.Read(ref r),
        MessageType.MoveStackRequest => MoveStackRequest.Read(ref r),
        MessageType.HotbarSelectRequest => HotbarSelectRequest.Read(ref r),
        MessageType.UseItemRequest => UseItemRequest.Read(ref r),
        MessageType.DropItemRequest => DropItemRequest.Read(ref r),
        MessageType.StoreBuyRequest => StoreBuyRequest.Read(ref r),
        MessageType.LockInfoRequest => LockInfoRequest.Read(ref r),
        MessageType.LockAccessRequest => LockAccessRequest.Read(ref r),
        MessageType.LockPublicRequest => LockPublicRequest.Read(ref r),
        MessageType.ResumeSessionRequest => ResumeSessionRequest.Read(ref r),
        MessageType.ChatSendRequest => ChatSendRequest.Read(ref r),
        MessageType.WorldListRequest => WorldListRequest.Read(ref r),
        MessageType.GlobalChatRequest => GlobalChatRequest.Read(ref r),
        MessageType.EquipRequest => EquipRequest.Read(ref r),
        MessageType.ErrandHandInRequest => ErrandHandInRequest.Read(ref r),
        MessageType.ProgressRequest => ProgressRequest.Read(ref r),
        MessageType.StaffCommandRequest => StaffCommandRequest.Read(ref r),
        MessageType.FriendRequest => FriendRequest.Read(ref r),
        MessageType.FriendRespond => FriendRespond.Read(ref r),
        MessageType.FriendRemove => FriendRemove.Read(ref r),
        MessageType.FriendsListRequest => FriendsListRequest.Read(ref r),
        MessageType.SetLocationSharing => SetLocationSharing.Read(ref r),
        MessageType.LockConvert => LockConvert.Read(ref r),
        MessageType.TradeRequest => TradeRequest.Read(ref r),
        MessageType.TradeRespond => TradeRespond.Read(ref r),
        MessageType.TradeOffer => TradeOffer.Read(ref r),
        MessageType.TradeAccept => TradeAccept.Read(ref r),
        MessageType.TradeConfirm => TradeConfirm.Read(ref r),
        MessageType.TradeCancel => TradeCancel.Read(ref r),
        MessageType.VendInfoRequest => VendInfoRequest.Read(ref r),
        MessageType.VendStock => VendStock.Read(ref r),
        MessageType.VendWithdraw => VendWithdraw.Read(ref r),
        MessageType.VendSetPrice => VendSetPrice.Read(ref r),
        MessageType.VendCollect => VendCollect.Read(ref r),
        MessageType.VendBuy => VendBuy.Read(ref r),
        MessageType.TileTextSet => TileTextSet.Read(ref r),
        MessageType.RespawnRequest => RespawnRequest.Read(ref r),
        MessageType.DisplayPut => DisplayPut.Read(ref r),
        MessageType.DisplayTake => DisplayTake.Read(ref r),
        MessageType.ProfileRequest => ProfileRequest.Read(ref r),
        MessageType.BackpackUpgradeRequest => BackpackUpgradeRequest.Read(ref r),
        MessageType.PatronBuyRequest => PatronBuyRequest.Read(ref r),
        MessageType.ClientDevice => ClientDevice.Read(ref r),
        MessageType.BugReportRequest => BugReportRequest.Read(ref r),
        MessageType.PlayerReportRequest => PlayerReportRequest.Read(ref r),
        MessageType.EmoteRequest => EmoteRequest.Read(ref r),
        MessageType.ChatTyping => ChatTyping.Read(ref r),
        MessageType.BusyState => BusyState.Read(ref r),
        MessageType.WorldNameItemUse => WorldNameItemUse.Read(ref r),
        MessageType.MannequinDress => MannequinDress.Read(ref r),
        MessageType.BellTowerInfo => BellTowerInfo.Read(ref r),
        MessageType.BellTowerChoose => BellTowerChoose.Read(ref r),
        MessageType.BellTowerRing => BellTowerRing.Read(ref r),
        MessageType.BellTowerTake => BellTowerTake.Read(ref r),
        MessageType.CreativePick => CreativePick.Read(ref r),
        MessageType.ClientReport => ClientReport.Read(ref r),
        MessageType.NetReport => NetReport.Read(ref r),
        MessageType.SortInventoryRequest => SortInventoryRequest.Read(ref r),
        MessageType.WeatherToggle => WeatherToggle.Read(ref r),
        MessageType.ClientHello => ClientHello.Read(ref r),
        MessageType.PrivateMessageRequest => PrivateMessageRequest.Read(ref r),
        MessageType.GateToggle => GateToggle.Read(ref r),
        MessageType.BoardOpen => BoardOpen.Read(ref r),
        MessageType.BoardPost => BoardPost.Read(ref r),
        MessageType.BoardManage => BoardManage.Read(ref r),
        MessageType.AccessRespond => AccessRespond.Read(ref r),
        MessageType.PunchPlayer => PunchPlayer.Read(ref r),
        MessageType.RecycleRequest => RecycleRequest.Read(ref r),
        MessageType.ItemRainSet => ItemRainSet.Read(ref r),
        MessageType.FishReel => FishReel.Read(ref r),
        MessageType.SurgeryStart => SurgeryStart.Read(ref r),
        MessageType.SurgeryUseTool => SurgeryUseTool.Read(ref r),
        MessageType.SurgeryGiveUp => SurgeryGiveUp.Read(ref r),
        MessageType.SurgeryPractice => SurgeryPractice.Read(ref r),
        MessageType.TankTake => TankTake.Read(ref r),
        _ => null
    };

    /// <summary>
    /// This is the server-to-client table, built the same way as ReadClientBody. A new server
    /// message needs an arm here; otherwise the client reports WrongDirection for it, even though
    /// Encode would still produce it.
    /// </summary>
    private static IServerMessage? ReadServerBody(MessageType type, ref PacketReader r) => type switch
    {
        MessageType.RegisterResult => RegisterResult.Read(ref r),
        MessageType.LoginResult => LoginResult.Read(ref r),
        MessageType.PingResponse => PingResponse.Read(ref r),
        MessageType.ProtocolVersionMismatch => ProtocolVersionMismatch.Read(ref r),
        MessageType.ActionRejected => ActionRejected.Read(ref r),
        MessageType.ServerNotice => ServerNotice.Read(ref r),
        MessageType.JoinWorldResult => JoinWorldResult.Read(ref r),
        MessageType.PlayerSpawned => PlayerSpawned.Read(ref r),
        MessageType.PlayerDespawned => PlayerDespawned.Read(ref r),
        MessageType.PlayerSnapshot => PlayerSnapshot.Read(ref r),
        MessageType.ChunkSnapshot => ChunkSnapshot.Read(ref r),
        MessageType.TileChangeEvent => TileChangeEvent.Read(ref r),
        MessageType.ChunkUnloaded => ChunkUnloaded.Read(ref r),
        MessageType.LeftWorld => LeftWorld.Read(ref r),
        MessageType.InventorySnapshot => InventorySnapshot.Read(ref r),
        MessageType.InventoryDelta => InventoryDelta.Read(ref r),
        MessageType.DropSpawned => DropSpawned.Read(ref r),
        MessageType.DropRemoved => DropRemoved.Read(ref r),
        MessageType.TileHit => TileHit.Read(ref r),
        MessageType.HotbarSelected => HotbarSelected.Read(ref r),
        MessageType.TreePlanted => TreePlanted.Read(ref r),
        MessageType.TreeRemoved => TreeRemoved.Read(ref r),
        MessageType.SpliceResult => SpliceResult.Read(ref r),
        MessageType.GemBalance => GemBalance.Read(ref r),
        MessageType.StoreOffers => StoreOffers.Read(ref r),
        MessageType.LockState => LockState.Read(ref r),
        MessageType.LockRemoved => LockRemoved.Read(ref r),
        MessageType.LockInfo => LockInfo.Read(ref r),
        MessageType.ChatMessage => ChatMessage.Read(ref r),
        MessageType.WorldList => WorldList.Read(ref r),
        MessageType.PlayerPunched => PlayerPunched.Read(ref r),
        MessageType.GlobalChatMessage => GlobalChatMessage.Read(ref r),
        MessageType.PlayerLookChanged => PlayerLookChanged.Read(ref r),
        MessageType.YourGear => YourGear.Read(ref r),
        MessageType.StorePurchased => StorePurchased.Read(ref r),
        MessageType.LaurelBalance => LaurelBalance.Read(ref r),
        MessageType.ErrandInfo => ErrandInfo.Read(ref r),
        MessageType.GoalProgress => GoalProgress.Read(ref r),
        MessageType.SystemMessage => SystemMessage.Read(ref r),
        MessageType.WorldTransfer => WorldTransfer.Read(ref r),
        MessageType.PlayerFrozen => PlayerFrozen.Read(ref r),
        MessageType.WorldEventState => WorldEventState.Read(ref r),
        MessageType.HauntedRunState => HauntedRunState.Read(ref r),
        MessageType.PathsState => PathsState.Read(ref r),
        MessageType.PlayerDied => PlayerDied.Read(ref r),
        MessageType.FriendsList => FriendsList.Read(ref r),
        MessageType.FriendRequestReceived => FriendRequestReceived.Read(ref r),
        MessageType.TradeRequested => TradeRequested.Read(ref r),
        MessageType.TradeState => TradeState.Read(ref r),
        MessageType.TradeEnded => TradeEnded.Read(ref r),
        MessageType.VendInfo => VendInfo.Read(ref r),
        MessageType.VendShown => VendShown.Read(ref r),
        MessageType.TileText => TileText.Read(ref r),
        MessageType.DisplayShown => DisplayShown.Read(ref r),
        MessageType.PaintShown => PaintShown.Read(ref r),
        MessageType.PaintBatch => PaintBatch.Read(ref r),
        MessageType.YourLevel => YourLevel.Read(ref r),
        MessageType.ProfileInfo => ProfileInfo.Read(ref r),
        MessageType.YourBackpack => YourBackpack.Read(ref r),
        MessageType.YourPatron => YourPatron.Read(ref r),
        MessageType.LevelUp => LevelUp.Read(ref r),
        MessageType.WorldWeather => WorldWeather.Read(ref r),
        MessageType.YourProfile => YourProfile.Read(ref r),
        MessageType.TreeMisted => TreeMisted.Read(ref r),
        MessageType.PrivateMessage => PrivateMessage.Read(ref r),
        MessageType.GatePasses => GatePasses.Read(ref r),
        MessageType.WorldAccess => WorldAccess.Read(ref r),
        MessageType.LockAccessGranted => LockAccessGranted.Read(ref r),
        MessageType.BoardState => BoardState.Read(ref r),
        MessageType.DropBatch => DropBatch.Read(ref r),
        MessageType.AccessOffers => AccessOffers.Read(ref r),
        MessageType.SnowballThrown => SnowballThrown.Read(ref r),
        MessageType.CheckpointReached => CheckpointReached.Read(ref r),
        MessageType.Season => Season.Read(ref r),
        MessageType.ItemRainSky => ItemRainSky.Read(ref r),
        MessageType.StaffPlayerInfo => StaffPlayerInfo.Read(ref r),
        MessageType.RestartSoon => RestartSoon.Read(ref r),
        MessageType.PlayerEmote => PlayerEmote.Read(ref r),
        MessageType.PlayerTyping => PlayerTyping.Read(ref r),
        MessageType.PlayerBusy => PlayerBusy.Read(ref r),
        MessageType.MannequinShown => MannequinShown.Read(ref r),
        MessageType.BellTowerShown => BellTowerShown.Read(ref r),
        MessageType.BellTowerRang => BellTowerRang.Read(ref r),
        MessageType.YourCreative => YourCreative.Read(ref r),
        MessageType.RevealBurst => RevealBurst.Read(ref r),
        MessageType.NewsShown => NewsShown.Read(ref r),
        MessageType.FishTopWeights => FishTopWeights.Read(ref r),
        MessageType.YourJournal => YourJournal.Read(ref r),
        MessageType.StaffHistory => StaffHistory.Read(ref r),
        MessageType.StaffAlts => StaffAlts.Read(ref r),
        MessageType.StaffWorlds => StaffWorlds.Read(ref r),
        MessageType.StaffChatLog => StaffChatLog.Read(ref r),
        MessageType.MonitorShown => MonitorShown.Read(ref r),
        MessageType.SurgeryShown => SurgeryShown.Read(ref r),
        MessageType.SurgeryPatientShown => SurgeryPatientShown.Read(ref r),
        MessageType.AccountSwitch => AccountSwitch.Read(ref r),
        MessageType.StaffCase => StaffCase.Read(ref r),
        MessageType.Promoted => Promoted.Read(ref r),
        MessageType.StaffReports => StaffReports.Read(ref r),
        MessageType.BugReportsHelped => BugReportsHelped.Read(ref r),
        MessageType.FishingShown => FishingShown.Read(ref r),
        MessageType.FishCaught => FishCaught.Read(ref r),
        MessageType.TankShown => TankShown.Read(ref r),
        MessageType.AchievementUnlocked => AchievementUnlocked.Read(ref r),
        MessageType.AchievementShown => AchievementShown.Read(ref r),
        MessageType.YourAchievements => YourAchievements.Read(ref r),
        _ => null
    };
}
