/*
 * Collects disk-session, device-stream and transfer types used for backup I/O. BackupScriptBuilder
 * takes its configuration from an engine object when it is constructed. VirtualDiskSession holds
 * COM interface references and a locked map of VirtualDeviceStream objects by index, and disposing
 * it disposes and clears every stream. The nested COM interfaces and sequential structs define the
 * calls and memory layouts exchanged with native code. The remaining types are constant holders
 * and the IBlockTransfer and IBackupDevice contracts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Backup.IO;

using Compression.Writing;
using Devices;
using Sessions;

namespace Sessions
{
    #region BackupScriptBuilder class

    internal sealed class BackupScriptBuilder
    {
        private readonly ce engine;
        private readonly EngineOperationConfig engineConfig;
        private readonly OperationConfig operationConfig;
        private int statementCount;
        private readonly StringBuilder script;

        /// <summary>
        /// engineConfig must be read before operationConfig, which comes from it; the script starts
        /// empty and statementCount starts at 0.
        /// </summary>
        internal BackupScriptBuilder( ce engine )
        {
            this.engine = engine;
            engineConfig = engine.__n67586e98fad27da0b9968bc0();
            operationConfig = engineConfig.OperationConfig;
            script = new StringBuilder();
        }
    }
    #endregion

    #region VirtualDiskSession class

    internal sealed partial class VirtualDiskSession : IDisposable
    {
        private volatile int deviceState;
        private uint deviceCount;
        private IDiskControl diskControl;
        private IDiskControlExtended diskControlExtended;
        private DiskProperties diskProperties;
        private string sessionName;
        private volatile bool closing;

        /// <summary>
        /// Names are compared ignoring case under the current culture.
        /// </summary>
        private readonly Dictionary<string, string> deviceNames =
            new Dictionary<string, string>( StringComparer.CurrentCultureIgnoreCase );
        /// <summary>
        /// Every access goes through the Sync wrapper's Invoke, which hands the delegate the
        /// dictionary.
        /// </summary>
        private Sync<Dictionary<int, VirtualDeviceStream>> devices =
            new Sync<Dictionary<int, VirtualDeviceStream>>( new Dictionary<int, VirtualDeviceStream>() );
        /// <summary>
        /// controlClassId and controlInterfaceId hold the same value as the Guid attribute on
        /// IDiskControl; extendedInterfaceId matches IDiskControlExtended.
        /// </summary>
        private readonly Guid controlClassId = new Guid( "40700425-0080-11d2-851f-00c04fc21759" );
        private readonly Guid controlInterfaceId = new Guid( "40700425-0080-11d2-851f-00c04fc21759" );
        private readonly Guid extendedInterfaceId = new Guid( "d0e6eb07-7a62-11d2-8573-00c04fc21759" );

        public void Dispose()
        {
            aqp( true );

            GC.SuppressFinalize( this );
        }

        ~VirtualDiskSession()
        {
            aqp( false );
        }

        /// <summary>
        /// closing is set before any other work, so a second call returns at once. Only the Dispose
        /// path disposes the streams, because in a finalizer they may already be finalized. Both
        /// paths drop the COM references. The 0 returned from the delegate satisfies Invoke's
        /// return type and is ignored.
        /// </summary>
        private void aqp( bool disposing )
        {
            if ( closing )
            {
                return;
            }
            closing = true;
            if ( disposing )
            {
                devices.Invoke( delegate( Dictionary<int, VirtualDeviceStream> streams )
                {
                    foreach ( VirtualDeviceStream stream in streams.Values )
                    {
                        stream.Dispose();
                    }
                    streams.Clear();
                    return 0;
                } );
            }
            diskControl = null;
            diskControlExtended = null;
        }

        /// <summary>
        /// Sequential layout keeps the eleven uint fields in declared order, 44 bytes in all. The
        /// struct is passed by ref to the COM methods, so its fields must not be reordered.
        /// </summary>
        [StructLayout( LayoutKind.Sequential, Pack = 8 )]
        internal struct DiskProperties
        {
            internal uint Id;
            internal uint Type;
            internal uint Size;
            internal uint Offset;
            internal uint Count;
            internal uint Status;
            internal uint Capacity;
            internal uint Reserved;
            internal uint Alignment;
            internal uint Mode;
            internal uint Padding;
        }

        /// <summary>
        /// For an IUnknown-based ComImport interface, the order of the methods is the native slot
        /// order, so inserting or reordering methods makes calls land on the wrong native method.
        /// </summary>
        [ComImport]
        [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
        [SuppressUnmanagedCodeSecurity]
        [Guid( "40700425-0080-11d2-851f-00c04fc21759" )]
        internal interface IDiskControl
        {
            void QueryDiskByName(
                string name, ref DiskProperties properties );

            void QueryDiskById(
                uint id, ref DiskProperties properties );

            void OpenEnumerator(
                string name, out IDiskEnumerator enumerator );

            void Reset();

            void Close();

            void Remove(
                string name );

            /// <summary>
            /// A ref byte passes the address of one byte, so passing the first element of an array
            /// hands over the start of the whole buffer, with its size in length.
            /// </summary>
            void ReadBuffer(
                ref byte buffer, ref uint length );

            void WriteBuffer(
                uint length, ref byte buffer );
        }

        [ComImport]
        [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
        [SuppressUnmanagedCodeSecurity]
        [Guid( "d0e6eb07-7a62-11d2-8573-00c04fc21759" )]
        internal interface IDiskControlExtended
        {
            void QueryDiskByNameValue(
                string name, ref DiskProperties properties );

            void QueryDiskByIdExtended(
                uint id, ref DiskProperties properties );

            void OpenExtendedEnumerator(
                string name, out IDiskEnumerator enumerator );

            void ResetExtended();

            void CloseExtended();

            void RemoveExtended(
                string name );

            void ReadExtendedBuffer(
                ref byte buffer, ref uint length );

            void WriteExtendedBuffer(
                uint length, ref byte buffer );

            void QueryDiskByPair(
                string name, string instance, ref DiskProperties properties );

            void Mount(
                string name );
        }

        [ComImport]
        [Guid( "40700424-0080-11d2-851f-00c04fc21759" )]
        [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
        [SuppressUnmanagedCodeSecurity]
        internal interface IDiskEnumerator
        {
            /// <summary>
            /// PreserveSig returns the raw uint status instead of turning failure codes into
            /// exceptions, so callers must check the value themselves.
            /// </summary>
            [PreserveSig]
            [SuppressUnmanagedCodeSecurity]
            unsafe uint GetDeviceAt( uint timeout,
                                     out VirtualDeviceStream.DeviceRequestInfo* request );

            [PreserveSig]
            [SuppressUnmanagedCodeSecurity]
            unsafe uint ExecuteCommand( VirtualDeviceStream.DeviceRequestInfo* request,
                                        uint completionCode,
                                        uint bytesTransferred,
                                        ulong position );
        }
    }
    #endregion

    #region IDeviceSource interface

    internal interface IDeviceSource
    {
        /// <summary>
        /// The result is typed as dc.
        /// </summary>
        dc GetSource();
    }
    #endregion
}

namespace Devices
{
    #region VirtualDeviceStream class

    internal sealed partial class VirtualDeviceStream : IDisposable
    {
        private VirtualDiskSession.IDiskEnumerator deviceEnumerator;
        private readonly d.cb owner;
        private readonly int deviceIndex;
        private readonly ce engine;
        private MemorySegment buffer;
        private int bufferOffset;
        private uint lastError;
        private volatile bool disposed;

        internal VirtualDeviceStream( int deviceIndex, d.cb owner )
        {
            this.deviceIndex = deviceIndex;
            this.owner = owner;
            // Throws InvalidCastException if owner is not a d.ca; the engine is fixed when the
            // stream is constructed.
            engine = ( (d.ca)owner ).akb();
        }

        public void Dispose()
        {
            arn( true );

            GC.SuppressFinalize( this );
        }

        ~VirtualDeviceStream()
        {
            arn( false );
        }

        /// <summary>
        /// It only marks the stream disposed and drops the enumerator reference, so calling it
        /// again does nothing.
        /// </summary>
        private void arn( bool disposing )
        {
            if ( disposed )
            {
                return;
            }
            disposed = true;
            deviceEnumerator = null;
        }

        private partial struct DeviceOperationContext : IDeviceSource
        {
            private object syncRoot;
            private VirtualDeviceStream owner;
            private unsafe DeviceRequestInfo* request;

            public unsafe DeviceOperationContext( VirtualDeviceStream owner, DeviceRequestInfo* request )
            {
                syncRoot = new object();
                this.owner = owner;
                this.request = request;
            }

            /// <summary>
            /// Returns the engine captured by the owning stream when that stream was constructed.
            /// </summary>
            public dc GetSource()
            {
                return owner.engine;
            }
        }

        private sealed partial class DeviceReleaser : IDisposable
        {
            private object syncRoot;
            private VirtualDeviceStream owner;
            private unsafe DeviceRequestInfo* request;

            public unsafe DeviceReleaser( VirtualDeviceStream owner, DeviceRequestInfo* request )
            {
                syncRoot = new object();
                this.owner = owner;
                this.request = request;
            }

            void IDisposable.Dispose()
            {
                ary( true );

                GC.SuppressFinalize( this );
            }

            /// <summary>
            /// Both references are cleared under the lock, whichever path calls it, since disposing
            /// is not checked.
            /// </summary>
            private unsafe void ary( bool disposing )
            {
                lock ( syncRoot )
                {
                    owner = null;
                    request = null;
                }
            }
        }

        /// <summary>
        /// Offset starts at byte 8, and Buffer at byte 16. The struct is 24 bytes in both 32-bit
        /// and 64-bit processes: 4 + 4 + 8 + 8, or 4 + 4 + 8 + 4 padded to a multiple of 8.
        /// </summary>
        [StructLayout( LayoutKind.Sequential, Pack = 8 )]
        internal struct DeviceRequestInfo
        {
            internal uint Kind;
            internal uint Length;
            internal ulong Offset;
            internal IntPtr Buffer;
        }

        /// <summary>
        /// Backed by uint, the type of the request's Kind field, so a value compares with that
        /// field after a cast.
        /// </summary>
        private enum DeviceCommand : uint
        {
            VDC_Read = 1,
            VDC_Write = 2,
            VDC_ClearError = 3,
            VDC_Rewind = 4,
            VDC_WriteMark = 5,
            VDC_SkipMarks = 6,
            VDC_SkipBlocks = 7,
            VDC_Load = 8,
            VDC_GetPosition = 9,
            VDC_SetPosition = 10,
            VDC_Discard = 11,
            VDC_Flush = 12,
            VDC_Snapshot = 13,
            VDC_MountSnapshot = 14,
            VDC_PrepareToFreeze = 15,
        }

        private enum DeviceErrorCode : uint
        {
            ERROR_SUCCESS = 0,
            ERROR_NOT_SUPPORTED = 50,
            ERROR_OPERATION_ABORTED = 995,
            /// <summary>
            /// This value is above int.MaxValue, so the enum needs a uint base.
            /// </summary>
            ERROR_HANDLE_EOF = 2147942438,
        }
    }
    #endregion

    #region BlockLimits class

    internal static class BlockLimits
    {
        /// <summary>
        /// Minimum, Maximum and Step give the six values 1 through 6.
        /// </summary>
        internal const int Minimum = 1;
        internal const int Maximum = 6;
        internal const int Step = 1;
    }
    #endregion

    #region FileOpenOptions class

    internal static class FileOpenOptions
    {
        /// <summary>
        /// FileOptions has no named member for this flag, so the value is cast in.
        /// </summary>
        private const FileOptions NoBuffering = (FileOptions)0x20000000;
        internal const FileOptions BackupFileOptions =
            FileOptions.Asynchronous | FileOptions.SequentialScan | NoBuffering;
    }
    #endregion
}

namespace Transfers
{
    #region RetryLimits class

    internal static class RetryLimits
    {
        /// <summary>
        /// Used as a const, so the value is compiled into each place that refers to it.
        /// </summary>
        internal const int DefaultRetries = 2;
    }
    #endregion

    #region IBlockTransfer interface

    public interface IBlockTransfer
    {
        /// <summary>
        /// Takes a block index and the block's bytes, and returns an int whose meaning is left to
        /// the implementer.
        /// </summary>
        int Transfer( int blockIndex, byte[] data );

        void Flush();
    }
    #endregion
}

namespace Backup
{
    #region IBackupDevice interface

    /// <summary>
    /// Extends IDisposable, so implementations own resources that callers release with Dispose.
    /// </summary>
    internal interface IBackupDevice : IDisposable
    {
        bool IsOpen { get; }

        bool IsReadable { get; }

        bool IsWritable { get; }

        /// <summary>
        /// Pairs a block size with the compressed block device that segment reads and writes go
        /// through.
        /// </summary>
        void SetBlockDevice( int blockSize, ICompressedBlockDevice device );

        int ReadSegment( MemorySegment segment, int count );

        /// <summary>
        /// Unlike WriteBytes, it also takes the IDeviceSource the data comes from.
        /// </summary>
        void WriteSegment( MemorySegment segment, int count, IDeviceSource source );

        int ReadBytes( byte[] buffer, int offset, int count );

        void WriteBytes( byte[] buffer, int offset, int count );

        void Seek( int position );
    }
    #endregion
}
