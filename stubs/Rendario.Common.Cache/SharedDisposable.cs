// Stand-in for the maker's Rendario.Common.Cache assembly: reference counting for a disposable
// resource. The SharedDisposable holds the first reference; the resource is disposed when the
// last reference is.
using System;
using System.Threading;

namespace Rendario.Common.Cache
{
    public sealed class SharedDisposable<T> : IDisposable where T : class, IDisposable
    {
        private int references = 1;
        private int ownReferenceReleased;

        public SharedDisposable(T resource) : this(resource, Guid.NewGuid())
        {
        }

        /// <summary>The id names the shared resource; nothing reads it.</summary>
        public SharedDisposable(T resource, Guid id)
        {
            Resource = resource;
        }

        public T Resource { get; }

        public int GetNumReferences() => Volatile.Read(ref references);

        public Reference<T> AddReference()
        {
            if (Interlocked.Increment(ref references) <= 1)
            {
                Interlocked.Decrement(ref references);
                throw new ObjectDisposedException(nameof(SharedDisposable<T>), "The resource was already released.");
            }
            return new Reference<T>(this);
        }

        internal void Release()
        {
            if (Interlocked.Decrement(ref references) == 0)
            {
                Resource?.Dispose();
            }
        }

        /// <summary>Releases the holder's own reference, once.</summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref ownReferenceReleased, 1) == 0)
            {
                Release();
            }
        }
    }

    /// <summary>One reference to a shared resource; disposing it releases the reference, once.</summary>
    public sealed class Reference<T> : IDisposable where T : class, IDisposable
    {
        private SharedDisposable<T> owner;

        internal Reference(SharedDisposable<T> owner)
        {
            this.owner = owner;
            Resource = owner.Resource;
        }

        public T Resource { get; }

        public void Dispose()
        {
            Interlocked.Exchange(ref owner, null)?.Release();
        }
    }
}
