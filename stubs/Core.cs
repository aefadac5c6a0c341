// Stand-in for the maker's shared Core library, which is not published: only the members that
// the processing library calls, and an in-memory lock manager.
using System.Collections.Concurrent;

namespace Core.Locking
{
    public interface ILock : IDisposable;

    public interface ILockManager
    {
        /// <summary>
        /// Takes the key for the timeout, or until the lock is disposed when none is given.
        /// </summary>
        Task<ILock> TryAcquire(string key, TimeSpan? timeout = null);
    }

    /// <summary>
    /// Locks of one process: a key held and not yet expired is refused.
    /// </summary>
    public class InMemoryLockManager : ILockManager
    {
        private readonly ConcurrentDictionary<string, Lock> _locks = new();

        public Task<ILock> TryAcquire(string key, TimeSpan? timeout = null)
        {
            var @lock = new Lock(this, key, timeout is { } t ? DateTimeOffset.UtcNow + t : DateTimeOffset.MaxValue);
            var held = _locks.AddOrUpdate(key, @lock, (_, old) => old.ExpiresAt <= DateTimeOffset.UtcNow ? @lock : old);
            if (held != @lock)
                throw new Abstractions.LockNotAcquiredException();
            return Task.FromResult<ILock>(@lock);
        }

        private sealed record Lock(InMemoryLockManager Manager, string Key, DateTimeOffset ExpiresAt) : ILock
        {
            public void Dispose() => Manager._locks.TryRemove(new KeyValuePair<string, Lock>(Key, this));
        }
    }
}

namespace Core.Locking.Abstractions
{
    public class LockNotAcquiredException : Exception;
}

namespace Core.Exceptions
{
    public class NotValidException(string message) : Exception(message);
}

namespace Core.Extensions
{
    public static class CoreExtensions
    {
        public static T NotNull<T>(this T? value) => value ?? throw new ArgumentNullException(nameof(value));

        public static void ForAll<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }

        public static IEnumerable<T> Flatten<T>(this IEnumerable<IEnumerable<T>> source) => source.SelectMany(s => s);

        public static void AddRange<T>(this ICollection<T> target, IEnumerable<T> items) => items.ForAll(target.Add);

        public static void RemoveRange<T>(this ICollection<T> target, IEnumerable<T> items) =>
            items.ForAll(i => target.Remove(i));

        public static void MoveTo<T>(this ICollection<T> source, T item, ICollection<T> target)
        {
            if (source.Remove(item))
                target.Add(item);
        }

        /// <summary>
        /// Reads the time as Moscow time (UTC+3).
        /// </summary>
        public static DateTimeOffset ToMoscowTimeZone(this DateTime value) =>
            new(DateTime.SpecifyKind(value, DateTimeKind.Unspecified), TimeSpan.FromHours(3));
    }
}
