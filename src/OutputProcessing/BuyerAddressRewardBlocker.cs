/*
 * Tries to acquire a lock whose key embeds the buyer address, so each distinct address gets its
 * own lock key.
 */
using System.Threading.Tasks;
using Core.Locking;

namespace Platform.Campaigns.Processing.OutputProcessing;

public class BuyerAddressRewardBlocker
{
    private readonly ILockManager _lockManager;

    public BuyerAddressRewardBlocker(ILockManager lockManager)
    {
        _lockManager = lockManager;
    }

    public Task<ILock> TryLock(string buyerAddress)
    {
        return _lockManager.TryAcquire($"campaigns.processing.buyer-address.{buyerAddress}");
    }
}
