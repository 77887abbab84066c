/*
 * Receives operation status objects and passes them on to StatusManager's queue, and declares a
 * cache of named flags held behind a Sync wrapper. StatusReceiver derives from MarshalByRefObject,
 * so callers in another application domain reach it through a proxy rather than a copy.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management.Status;

namespace Caching
{
    internal static class NameCache
    {
        /// <summary>
        /// Keys compare ignoring case under the current culture, so names differing only in letter
        /// case share one entry.
        /// </summary>
        private static readonly Sync<Dictionary<string, NamedFlag>> sync =
            new Sync<Dictionary<string, NamedFlag>>(
                new Dictionary<string, NamedFlag>(StringComparer.CurrentCultureIgnoreCase));

        private sealed class NamedFlag
        {
            public readonly bool Enabled;
            public readonly string Label;

            public NamedFlag(string label, bool enabled)
            {
                this.Label = label;
                this.Enabled = enabled;
            }
        }
    }

    #region StatusReceiver class

    internal sealed class StatusReceiver : MarshalByRefObject, IStatusReceiver
    {
        public void ReceiveStatus(OperationStatus status)
        {
            // Each overload only enqueues, so the caller returns without waiting for the status to
            // be handled.
            StatusManager.EnqueueStatus(status);
        }

        public void ReceiveStatus(IList<OperationStatus> status)
        {
            StatusManager.EnqueueStatus(status);
        }
    }
    #endregion
}
