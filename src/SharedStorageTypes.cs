/*
 * Data holders for the shared-storage feature: a storage source with its flags, a named item
 * shortfall, and a plan that groups shortfalls under one operation. ResourceOperationScope swaps
 * SharedStorage.CurrentOperation for the length of a call.
 */
using System;
using System.Collections.Generic;

namespace AdvancedWard
{
    internal sealed class StorageSource
    {
        internal Container Container;
        internal string Key;
        internal string Label;
        internal bool Excluded;
        internal bool UsableByViewer;
        internal bool Ready;
    }

    internal sealed class Shortfall
    {
        internal string Name;
        internal int Amount;
        internal int ItemQuality;
    }

    internal sealed class ShortfallPlan
    {
        internal ResourceOperation Operation;
        internal readonly List<Shortfall> Items = new List<Shortfall>();
    }

    /// <summary>Sets the current shared-storage operation and restores the previous one on dispose.</summary>
    internal sealed class ResourceOperationScope : IDisposable
    {
        private readonly ResourceOperation previous;
        private bool disposed;

        /// <summary>
        /// Scopes nest only if disposed in reverse order of creation, since each one restores the
        /// value it saw when it was created.
        /// </summary>
        internal ResourceOperationScope(ResourceOperation operation)
        {
            previous = SharedStorage.CurrentOperation;
            SharedStorage.CurrentOperation = operation;
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so the saved value is restored only once.
            if (disposed) return;
            SharedStorage.CurrentOperation = previous;
            disposed = true;
        }
    }
}
