/*
 * Record describing an access offer: its id, owner, world and lock item.
 */
namespace Talvizo.Core.Protocol;

public sealed record AccessOfferInfo(Guid Id, string OwnerName, string World, string LockItemId);
