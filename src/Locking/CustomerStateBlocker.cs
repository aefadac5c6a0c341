/*
 * Gets locks on customer state from the lock manager. Callers lock either by document id or by
 * publisher and customer id, and both keys share one prefix. Each request passes a 30-minute
 * timeout.
 */
using System;
using System.Threading.Tasks;
using Core.Locking;
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Campaigns.Processing.Locking
{
    public class CustomerStateBlocker
    {
        private readonly ILockManager _lockManager;

        public CustomerStateBlocker(ILockManager lockManager)
        {
            _lockManager = lockManager;
        }

        public Task<ILock> TryLockDocument(Guid documentId)
        {
            return _lockManager.TryAcquire(
                key: $"campaigns.processing.customer-state.{documentId}",
                timeout: TimeSpan.FromMinutes(30));
        }

        public Task<ILock> TryLock(Guid publisherId, string customerId)
        {
            return _lockManager.TryAcquire(
                key: $"campaigns.processing.customer-state.{publisherId}.{customerId}",
                timeout: TimeSpan.FromMinutes(30));
        }
    }

    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddLocking(this IServiceCollection services)
        {
            // The class holds only the lock manager reference, so one shared instance serves every
            // caller.
            return services.AddSingleton<CustomerStateBlocker>();
        }
    }
}
