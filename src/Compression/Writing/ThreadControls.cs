/*
 * Declares singleton thread controls derived from ThreadControl, a disposable file store, and a
 * hand-written iterator over licensed host names. Each control has a private constructor and one
 * static readonly instance. Each Stop override sets an event after recording the stop request, so
 * anything blocked on that event wakes and can see the request. The license iterator is a state
 * machine driven by MoveNext. It reads exclusions and license entries from RegistrySettings on its
 * first call and yields each distinct host name once. It releases the license enumerator when the
 * entries run out, when it is disposed, or when an exception escapes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Licensing;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;

using Microsoft.VisualBasic.Devices;

using Sessions;

namespace Compression.Writing
{
    #region Threading Models

    #region BackupStatusMonitor

    internal sealed class BackupStatusMonitor : ThreadControl
    {
        private BackupStatusMonitor() { /* intentionally left blank */ }

        /// <summary>
        /// Has no access modifier, so it is private and the single instance is reachable only from
        /// inside this class.
        /// </summary>
        static readonly BackupStatusMonitor Instance = new BackupStatusMonitor();

        #region SecondaryThread members

        /// <summary>
        /// Created unsignaled; Stop sets it, releasing anything waiting on it.
        /// </summary>
        private readonly ManualResetEvent operationInterruptEvent = new ManualResetEvent(false);
        private readonly object databaseListLock = new object();
        #endregion

        //----------------------------------------------------------------------
        public override void Stop()
        {
            // The flag and the event are changed under the same lock, so code that checks stopping
            // while holding stopLock sees both changes together.
            lock (stopLock)
            {
                stopping = true;
                operationInterruptEvent.Set();
            }
        }

        #region InstanceDatabaseListStatusCollection Class

        /// <summary>
        /// Items are keyed by ServerName, ignoring case; adding a second item whose server name
        /// differs only in case throws ArgumentException.
        /// </summary>
        private sealed class InstanceDatabaseListStatusCollection
                                                  : KeyedCollection<string, InstanceDatabaseListStatus>
        {
            public InstanceDatabaseListStatusCollection()
                : base(StringComparer.CurrentCultureIgnoreCase)
            {
            }

            protected override string GetKeyForItem(InstanceDatabaseListStatus item)
            {
                return item.ServerName;
            }
        }
        #endregion
    }
    #endregion

    #endregion
}

namespace Sessions
{
    #region EventThreadControl

    internal sealed class EventThreadControl : ThreadControl
    {
        private readonly object operationRunningLock = new object();

        /// <summary>
        /// Starts true for every instance.
        /// </summary>
        private bool trackAllDatabases = true;
        private Melretro.SQLsafe.Shared.ManualResetEventSlim operationSettingsChangedEvent
                                       = new Melretro.SQLsafe.Shared.ManualResetEventSlim();

        private EventThreadControl() { /* intentionally left blank */ }

        public static readonly EventThreadControl Instance = new EventThreadControl();

        //----------------------------------------------------------------------
        public override void Stop()
        {
            base.Stop();

            // Set after base.Stop, so whatever base.Stop records is in place before a thread
            // waiting on this event resumes.
            operationSettingsChangedEvent.Set();
        }

        //----------------------------------------------------------------------
        public PerformanceInformation GetPerformanceInformation()
        {
            // ComputerInfo reports memory sizes in bytes as ulong, which is copied unchanged into
            // the result.
            ComputerInfo computerInfo = new ComputerInfo();
            PerformanceInformation information = new PerformanceInformation();
            information.ProcessorCount = Environment.ProcessorCount;
            information.TotalPhysicalMemory = computerInfo.TotalPhysicalMemory;
            information.AvailablePhysicalMemory = computerInfo.AvailablePhysicalMemory;
            return information;
        }
    }
    #endregion

    #region SerializedFileStore
    internal sealed partial class SerializedFileStore : IDisposable
    {
        private FileStream lockFile;
        
        /// <summary>
        /// Static, so its value is shared by every instance.
        /// </summary>
        private static string lockFileName;
        private bool disposed;

        /// <summary>
        /// The formatter and the lock object are static, so all instances share one of each.
        /// </summary>
        static readonly BinaryFormatter serializer = new BinaryFormatter();
        static readonly object serializerLock = new object();

        public void Dispose()
        {
            apm( true );

            GC.SuppressFinalize( this );
        }

        ~SerializedFileStore()
        {
            apm( false );
        }

        /// <summary>
        /// The disposed flag makes repeated calls no-ops. The lock file is disposed only on the
        /// Dispose path, because during finalization it may already have been finalized.
        /// </summary>
        private void apm( bool disposing )
        {
            if ( disposed )
            {
                return;
            }
            if ( disposing && lockFile != null )
            {
                lockFile.Dispose();
                lockFile = null;
            }
            disposed = true;
        }
    }
    #endregion
}

namespace Compression.Writing
{
    #region LicensedHostProvider

    internal sealed partial class LicensedHostProvider : ThreadControl
    {
        private SerializedFileStore fileStore;
        private static Action<string> hostAction;
        private readonly object syncRoot = new object();
        private readonly object fileStoreLock = new object();

        private LicensedHostProvider() { /* intentionally left blank */ }

        public static readonly LicensedHostProvider Instance = new LicensedHostProvider();

        /// <summary>
        /// Static, so one formatter is shared across the class.
        /// </summary>
        static readonly BinaryFormatter serializer = new BinaryFormatter();

        private sealed partial class ExcludedHostSet
        {
            /// <summary>
            /// Used as a set: only the keys matter, and each value is 0.
            /// </summary>
            public Dictionary<string, int> Exclusions;

            /// <summary>
            /// Assigning through the indexer lets a repeated name overwrite its entry, where Add
            /// would throw.
            /// </summary>
            public void avg(string hostName)
            {
                Exclusions[hostName] = 0;
            }
        }

        private sealed partial class LicensedHostIterator
            : IEnumerable<string>, IEnumerable, IEnumerator<string>, IEnumerator, IDisposable
        {
            private string current;
            /// <summary>
            /// 0 means not started, -1 means finished or being set up, 1 means scanning entries,
            /// and 2 means a value has just been yielded.
            /// </summary>
            private int state;
            private int initialThreadId;
            public Dictionary<string, int> SeenHosts;
            public KeyValuePair<string, string> CurrentEntry;
            public string HostName;
            public ExcludedHostSet Scope;
            public LicensedHostProvider Owner;
            public IEnumerator<KeyValuePair<string, string>> Enumerator;

            [DebuggerHidden]
            public LicensedHostIterator(int initialState)
            {
                state = initialState;
                // Recorded so that GetEnumerator hands out this object itself only on the thread
                // that created it.
                initialThreadId = Thread.CurrentThread.ManagedThreadId;
            }

            [DebuggerHidden]
            IEnumerator<string> IEnumerable<string>.GetEnumerator()
            {
                // An iterator not yet started, on the thread that made it, is its own enumerator;
                // otherwise a new one is made.
                if (state == 0 && initialThreadId == Thread.CurrentThread.ManagedThreadId)
                {
                    return this;
                }
                LicensedHostIterator iterator = new LicensedHostIterator(0);
                iterator.Owner = Owner;
                return iterator;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<string>)this).GetEnumerator();
            }

            /// <summary>
            /// On the first call (state 0) it builds the exclusion set and the seen-host set and
            /// opens the license enumerator. A call in state 2 resumes the scan at the next entry,
            /// and any other state returns false. For example, if two license keys give the same
            /// host name ignoring case, only the first yields it; the second is skipped because
            /// SeenHosts already holds the name.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                bool finished = false;
                try
                {
                    if (state == 0)
                    {
                        state = -1;
                        Scope = new ExcludedHostSet();
                        Scope.Exclusions = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
                        // Every name in DatabaseListExclude becomes a key of Exclusions through
                        // avg.
                        ListHelper.ForEach<string>(RegistrySettings.BackupService.DatabaseListExclude,
                                                   new Action<string>(Scope.avg));
                        SeenHosts = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
                        Enumerator = RegistrySettings.BackupService.EnumLicenses().GetEnumerator();
                        state = 1;
                    }
                    else if (state == 2)
                    {
                        state = 1;
                    }
                    else
                    {
                        finished = true;
                        return false;
                    }

                    while (Enumerator.MoveNext())
                    {
                        CurrentEntry = Enumerator.Current;

                        // The enterprise entry is compared with the invariant culture ignoring
                        // case, while exclusions use the current culture.
                        if (SqlSafeLicenseToken.EnterpriseInstance.Equals(CurrentEntry.Key,
                                                                          StringComparison.InvariantCultureIgnoreCase))
                        {
                            continue;
                        }

                        if (Scope.Exclusions.ContainsKey(CurrentEntry.Key))
                        {
                            continue;
                        }

                        if (string.IsNullOrEmpty(CurrentEntry.Key))
                        {
                            continue;
                        }

                        // Duplicates are checked after conversion to a host name, so different
                        // keys that give one host yield it only once.
                        HostName = SqlServerHelper.GetHostName(CurrentEntry.Key);
                        if (SeenHosts.ContainsKey(HostName))
                        {
                            continue;
                        }

                        SeenHosts.Add(HostName, 0);
                        current = HostName;
                        // State 2 tells the next MoveNext to continue the loop instead of starting
                        // over.
                        state = 2;
                        // Marked finished so the finally block leaves the enumerator open for the
                        // next call.
                        finished = true;
                        return true;
                    }

                    // The entries are used up: avq sets state -1 and disposes the license
                    // enumerator.
                    avq();
                    finished = true;
                    return false;
                }
                finally
                {
                    // finished is false only when an exception left the try block, so the
                    // enumerator is released before the exception propagates.
                    if (!finished)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            void IDisposable.Dispose()
            {
                // The license enumerator is open only in states 1 and 2, so in other states there
                // is nothing to release.
                if (state == 1 || state == 2)
                {
                    avq();
                }
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            string IEnumerator<string>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            private void avq()
            {
                state = -1;
                if (Enumerator != null)
                {
                    Enumerator.Dispose();
                }
            }
        }
    }
    #endregion
}
