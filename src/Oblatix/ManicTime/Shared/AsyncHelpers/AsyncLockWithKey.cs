namespace Oblatix.ManicTime.Shared.AsyncHelpers
{
    /// <summary>One async lock per key: holders of different keys run at once, holders of the same key one after the other.</summary>
    /// <param name="ignoreCase">Whether keys differing only in case are the same key.</param>
    public class AsyncLockWithKey(bool ignoreCase)
    {
        private readonly Dictionary<string, Entry> _entries = new(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        /// <summary>Waits for the key's lock and holds it until the result is disposed.</summary>
        public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
        {
            Entry entry;
            lock (_entries)
            {
                if (!_entries.TryGetValue(key, out entry!))
                    _entries[key] = entry = new Entry();
                entry.Users++;
            }

            try
            {
                await entry.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                Leave(key, entry);
                throw;
            }

            return new Releaser(() =>
            {
                entry.Semaphore.Release();
                Leave(key, entry);
            });
        }

        /// <summary>Waits until no one holds the key's lock (takes it and lets it go) and returns the key.</summary>
        public async Task<object> WithLockAsync(object key, CancellationToken cancellationToken)
        {
            using (await LockAsync(key.ToString() ?? "", cancellationToken).ConfigureAwait(false))
                return key;
        }

        private void Leave(string key, Entry entry)
        {
            lock (_entries)
            {
                if (--entry.Users == 0)
                    _entries.Remove(key);
            }
        }

        private sealed class Entry
        {
            public readonly SemaphoreSlim Semaphore = new(1, 1);
            public int Users;
        }

        private sealed class Releaser(Action release) : IDisposable
        {
            private int _released;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _released, 1) == 0)
                    release();
            }
        }
    }
}
