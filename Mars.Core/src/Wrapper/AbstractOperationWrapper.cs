using System;
using System.Collections.Generic;
using Mars.Interfaces.Data;
using Mars.Interfaces.Model;

namespace Mars.Core.Data.Wrapper
{
    /// <summary>
    /// Base for spatial stores that keep records by integer key.
    /// </summary>
    public abstract class AbstractOperationWrapper : IDisposable
    {
        /// <summary>
        /// Adds a record under the key; the record must not be null.
        /// </summary>
        public virtual void Insert(int key, IDomainData data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
        }

        public abstract void Remove(int key);

        public abstract bool Contains(int key);

        public abstract void Update(int key, IDomainData data);

        /// <summary>
        /// Removes all records.
        /// </summary>
        public abstract void Clear();

        /// <summary>
        /// All stored records.
        /// </summary>
        public abstract IEnumerable<IDomainData> ScanGeometries();

        /// <summary>
        /// All stored keys.
        /// </summary>
        public abstract IEnumerable<int> ScanKeys();

        /// <summary>
        /// The kind of store.
        /// </summary>
        public abstract ProcessingTargetType PlatformDescriptor { get; }

        public abstract void Dispose();
    }
}
