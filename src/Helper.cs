/*
 * Unpacks one archive through the native rwdata.dll. dtaCreate builds a native object whose vtable
 * is marshaled into delegates, so its Open can take the two keys; dtaOpen then gives a handle that
 * Read, dtaSeek and dtaClose work on. ProcessArchive reads and XOR-decrypts the header, then the
 * table of 28-byte entries. For each entry it decrypts the entry's own header to get a name, size
 * and timestamp, opens the entry by name and writes it under the output folder with that
 * timestamp. Cleanup runs dtaClose on the archive handle before the vtable Close on the native
 * object.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

namespace Unpacker
{
    /// <summary>
    /// The sequential layout mirrors the start of the native object returned by dtaCreate.
    /// ProcessArchive reads only _vtable, the pointer at offset 0 to the function table that is
    /// marshaled into VTable.
    /// </summary>
    [StructLayout( LayoutKind.Sequential )]
    public struct DTAHelperClass
    {
        public IntPtr _vtable;
        public Int32 _keya;
        public Int32 _keyb;
        public Int64 _key;
        public Boolean _isOpened;
        public IntPtr _fileHandle;
        public Int32 _version;
        public IntPtr _fileName;
        
        // VTable
        [StructLayout( LayoutKind.Sequential )]
        public struct VTable
        {
            // IntPtr pThis is a pointer to vtable and class object.
            // They're exactly the same pointers so just pass ptr to this.

            [UnmanagedFunctionPointer( System.Runtime.InteropServices.CallingConvention.ThisCall ) ]
            public delegate Int32 DestructorDelegate( IntPtr pThis, bool unk );
            /// <summary>
            /// PtrToStructure turns each function pointer in the native table into one of these
            /// delegates in declaration order, so field order must match slot order; ThisCall
            /// passes pThis, here hClass, as the object pointer.
            /// </summary>
            public DestructorDelegate Destructor;

            [UnmanagedFunctionPointer( CallingConvention.ThisCall ) ]
            public delegate Int32 ConstructorDelegate( IntPtr pThis );
            public ConstructorDelegate Constructor;

            [UnmanagedFunctionPointer( System.Runtime.InteropServices.CallingConvention.ThisCall ) ]
            public delegate bool CloseDelegate( IntPtr pThis );
            /// <summary>
            /// Called last in ProcessArchive, after dtaClose, and also when dtaOpen fails.
            /// </summary>
            public CloseDelegate Close;

            [UnmanagedFunctionPointer( System.Runtime.InteropServices.CallingConvention.ThisCall ) ]
            public delegate bool OpenObfusDelegate( IntPtr pThis, UInt32 a, UInt32 b );
            public OpenObfusDelegate OpenObfus;

            [UnmanagedFunctionPointer( System.Runtime.InteropServices.CallingConvention.ThisCall ) ]
            public delegate Int64 GetKeyDelegate( IntPtr pThis );
            public GetKeyDelegate GetKey;

            [UnmanagedFunctionPointer( System.Runtime.InteropServices.CallingConvention.ThisCall ) ]
            public delegate bool OpenDelegate( IntPtr pThis, UInt32 keyA, UInt32 keyB );
            /// <summary>
            /// Called with the two table keys; a false result stops ProcessArchive before the
            /// archive is opened.
            /// </summary>
            public OpenDelegate Open;

            [UnmanagedFunctionPointer( System.Runtime.InteropServices.CallingConvention.ThisCall ) ]
            public delegate bool SetDtaFirstForceDelegate( IntPtr pThis, bool dtaFirstForce );
            public SetDtaFirstForceDelegate SetDtaFirstForce;

            [UnmanagedFunctionPointer( System.Runtime.InteropServices.CallingConvention.ThisCall ) ]
            public delegate void UnknownFuncDelegate( IntPtr pThis );
            public UnknownFuncDelegate UnknownFunc1;

            [UnmanagedFunctionPointer( System.Runtime.InteropServices.CallingConvention.ThisCall ) ]
            public delegate void UnknownFuncDelegate2( IntPtr pThis );
            public UnknownFuncDelegate2 UnknownFunc2;

            [UnmanagedFunctionPointer( System.Runtime.InteropServices.CallingConvention.ThisCall ) ]
            public delegate IntPtr GetFilenameDelegate( IntPtr pThis );
            public GetFilenameDelegate GetFileName;
        }
    }

    /// <summary>
    /// 16 bytes, of which only NumFiles and TableOffset are read. ConvertToStruct copies just these
    /// 16 bytes, so the extra 4 bytes of a 20-byte header are decrypted but ignored.
    /// </summary>
    [StructLayout( LayoutKind.Sequential )]
    public struct DTAHeader
    {
        public Int32 NumFiles;
        
        public Int32 TableOffset;

        [MarshalAs( UnmanagedType.I4 )]
        public Int32 Unknown1;

        [MarshalAs( UnmanagedType.I4 )]
        public Int32 Unknown2;
    }

    /// <summary>
    /// Each entry is 28 bytes: three Int32 fields plus 16 chars marshaled as one byte each under
    /// the default ANSI character set, 12 + 16, which matches the i * 28 stride in ProcessArchive.
    /// FileHeaderStart and FileHeaderEnd bound the entry's own header inside the archive.
    /// </summary>
    [StructLayout( LayoutKind.Sequential )]
    public struct DTATableItem
    {
        public Int32 Unknown;
        public Int32 FileHeaderStart;
        public Int32 FileHeaderEnd;

        [MarshalAs( UnmanagedType.ByValArray, SizeConst = 16 )]
        public char[] Filename;
    }

    public class Helper
    {
        private BackgroundWorker _worker;

        [DllImport( "rwdata.dll", EntryPoint = "_dtaCreate@4" )]
        private static extern IntPtr dtaCreate( string filename );
        [DllImport( "rwdata.dll", EntryPoint = "_dtaOpen@8" )]
        private static extern IntPtr dtaOpen( string filename, bool dtaFirstForce );
        [DllImport( "rwdata.dll", EntryPoint = "_dtaClose@4" )]
        private static extern IntPtr dtaClose( IntPtr hFile );
        [DllImport( "rwdata.dll", EntryPoint = "_dtaRead@12" )]
        private static extern IntPtr dtaRead( IntPtr hFile, [Out] byte[] buffer, int bytesToRead );
        [DllImport( "rwdata.dll", EntryPoint = "_dtaSeek@12" )]
        private static extern Int32 dtaSeek( IntPtr hFile, Int32 distance, UInt32 mode );

        /// <summary>
        /// The worker is kept only so ProcessArchive can call ReportProgress.
        /// </summary>
        public Helper( BackgroundWorker worker )
        {
            _worker = worker;
        }
        
        public int ShowError( string msg, params object[] prms )
        {
            MessageBox.Show( String.Format( msg, prms ), "DTA Unpacker", MessageBoxButtons.OK, MessageBoxIcon.Error );

            return -1;
        }

        /// <summary>
        /// Expects the five-element array built by Form1.btnUnpack_Click. The casts throw
        /// InvalidCastException if an element has another type, since a boxed uint unboxes only as
        /// UInt32. Returns 0 after the last entry, or -1 after showing an error.
        /// </summary>
        public int ProcessArchive( object[] prms )
        {
            // Unpack data from arg array
            var filename    = (string)prms[0];
            var keyA        = (UInt32)prms[1];
            var keyB        = (UInt32)prms[2];
            var overwrite   = (bool)prms[3];
            var outDir      = (string)prms[4];

            var hClass = dtaCreate( filename );
            
            // A zero pointer means no native object was created; nothing is open yet, so the early
            // return needs no cleanup.
            if ( hClass == IntPtr.Zero )
                return ShowError( "Mounting archive '{0}' failed (zero).", filename );

            // Class struct
            var classStruct = (DTAHelperClass)Marshal.PtrToStructure( hClass, typeof( DTAHelperClass ) );

            // VTable
            var vTable = (DTAHelperClass.VTable)Marshal.PtrToStructure( classStruct._vtable, typeof( DTAHelperClass.VTable ) );

            // VTable function to decrypt it
            if ( vTable.Open( hClass, keyA, keyB ) == false )
                return ShowError( "Decrypting archive '{0}' failed.", filename );

            // Open file
            var hFile = dtaOpen( filename, false );
            // -1 marks a failed open; the native object is closed through its vtable before the
            // error is reported.
            if ( hFile.ToInt32() == -1 ) {
                vTable.Close( hClass );
                return ShowError( "Opening archive '{0}' failed.", filename );
            }

            // Check the archive signature
            bool isHnDArchive = BitConverter.ToInt32( Read( hFile, 4 ), 0 ) == 809784137;

            // Header
            var buffer = ( isHnDArchive == true ) ? Read( hFile, 16 ) : Read( hFile, 20 );
           
            // The four signature bytes before this header are read raw and never decrypted. The
            // header is 16 bytes when they match the constant and 20 otherwise, and the same test
            // later picks byte 24 or 28 as the name length.
            Decrypt( ref buffer, buffer.Length, keyA, keyB );

            var header = (DTAHeader)ConvertToStruct( buffer, 0, typeof( DTAHeader ) );

            // Table
            dtaSeek( hFile, 0, 2 );
            // Positions the archive handle at TableOffset, as read from the decrypted header,
            // before the table is read.
            dtaSeek( hFile, header.TableOffset, 0 );

            // The whole table is read and decrypted in one call because Decrypt restarts its key
            // pattern at offset 0 and 28 is not a multiple of 8. Entry 1 starts at byte 28 = 3 * 8
            // + 4, so its first word takes keyB. For NumFiles = 3 this is 84 bytes: ten 8-byte
            // blocks and a 4-byte tail.
            buffer = Read( hFile, 28 * header.NumFiles );
            Decrypt( ref buffer, buffer.Length, keyA, keyB );

            for ( Int32 i = 0; i < header.NumFiles; ++i ) {

                // Progress is reported before each entry, e.g. 0, 25, 50 and 75 for four entries;
                // 100 follows after the loop.
                _worker.ReportProgress( (int)(100.0f * i / header.NumFiles) );

                // Each entry is converted from its own 28-byte slice of the decrypted table.
                var tableItem = (DTATableItem)ConvertToStruct( buffer, i * 28, typeof( DTATableItem ) );

                // Jump to header
                dtaSeek( hFile, tableItem.FileHeaderStart, 0 );

                // Read file header
                var fileHeader =  Read( hFile, tableItem.FileHeaderEnd - tableItem.FileHeaderStart );
                
                // Each entry header is decrypted separately, with the key pattern starting at its
                // first byte. Bytes 8 to 15 hold a FILETIME and bytes 16 to 19 the stored size;
                // the name starts at byte 32, and its length comes from byte 24 or 28 depending on
                // the archive kind.
                Decrypt( ref fileHeader, fileHeader.Length, keyA, keyB );

                var s_filename  = Encoding.ASCII.GetString( fileHeader, 32, isHnDArchive ? fileHeader[24] : fileHeader[28] );
                var u_size      = BitConverter.ToInt32( fileHeader, 16 );
                var ft_time     = DateTime.FromFileTime( BitConverter.ToInt64( fileHeader, 8 ) );

                // The entry is opened by its stored name with the second argument true; an entry
                // that fails to open (-1) is skipped without a message.
                IntPtr hEntry = dtaOpen( s_filename, true );

                if ( hEntry.ToInt32() == -1 )
                    continue;

                // u_size bytes are read and the entry handle is closed before anything is written.
                var data = Read( hEntry, u_size );

                dtaClose( hEntry );

                // Path.Combine returns a rooted stored name unchanged, and a name with .. segments
                // can resolve above outDir; IsInsideFolder skips both.
                s_filename = Path.Combine( outDir, s_filename );

                // For entries that pass this check, an existing file whose last write time differs
                // from the stored time is kept when overwrite is off, and the entry goes to the
                // same path with a .ver extension, e.g. maps\a.bin becomes maps\a.ver. An existing
                // file with the same time, or any file when overwrite is on, is replaced.
                if ( !IsInsideFolder( outDir, s_filename ) )
                    continue;

                // Keep existing files that differ from the archived version
                if ( File.Exists( s_filename ) && !overwrite && DateTime.Compare( File.GetLastWriteTime( s_filename ), ft_time ) != 0 )
                    s_filename = Path.ChangeExtension( s_filename, ".ver" );

                // Save file
                var dirName = Path.GetDirectoryName( s_filename );

                // GetDirectoryName returns an empty string for a bare name when outDir is empty,
                // and CreateDirectory rejects an empty path; for existing folders CreateDirectory
                // does nothing.
                if ( dirName.Length != 0 )
                    Directory.CreateDirectory( dirName ); // In case dirs don't exist

                // FileMode.Create truncates any existing file, including an earlier .ver.
                using ( var writer = new BinaryWriter( File.Open( s_filename, FileMode.Create ) ) ) {
                    writer.Write( data );
                }

                // The times are set after the writer is disposed, so closing the file cannot move
                // the write time. Matching write times are what let a later run with overwrite off
                // replace the file instead of writing a .ver.
                File.SetCreationTime( s_filename, ft_time );
                File.SetLastAccessTime( s_filename, ft_time );
                File.SetLastWriteTime( s_filename, ft_time );
            }
            
            // The archive handle is closed before the native object it was opened through.
            dtaClose( hFile );

            vTable.Close( hClass );

            // The loop reports at most (n - 1) / n of the way, so completion is reported here.
            _worker.ReportProgress( 100 );

            return 0;
        }

        /// <summary>
        /// Compares normalized full paths. root gets exactly one trailing separator, so C:\out
        /// accepts C:\out\a.txt but not C:\output\a.txt. An empty baseDir means the working
        /// directory, and case is ignored.
        /// </summary>
        private static bool IsInsideFolder( string baseDir, string path )
        {
            var root = Path.GetFullPath( baseDir.Length == 0 ? "." : baseDir )
                .TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath( path );
            return full.StartsWith( root, StringComparison.OrdinalIgnoreCase );
        }

        /// <summary>
        /// Allocates length bytes and returns the whole array; dtaRead's result is not used, so any
        /// bytes it leaves unfilled stay zero. A negative length makes the allocation throw
        /// OverflowException.
        /// </summary>
        private byte[] Read( IntPtr hFile, int length )    
        {
            byte[] buffer = new byte[length];
            dtaRead( hFile, buffer, buffer.Length );
            return buffer;
        }

        /// <summary>
        /// Works in place: the MemoryStream wraps the same array, and each write follows the read
        /// of the same bytes. ~(~x ^ k) equals x ^ k, so applying it twice restores the input.
        /// Whole 8-byte blocks take keyA then keyB as little-endian words, and the cBytes % 8 tail
        /// bytes take the matching bytes of keyA then keyB. For 20 bytes, bytes 0 to 15 form two
        /// blocks and bytes 16 to 19 use keyA's four bytes.
        /// </summary>
        private void Decrypt( ref byte[] buffer, int cBytes, UInt32 keyA, UInt32 keyB )
        {
            var mem = new BinaryWriter( new System.IO.MemoryStream( buffer ) );
                        
            int cBytesRest = (cBytes % 8);

            for ( int i = 0; i < cBytes - cBytesRest; i += 8 ) {
                mem.Write( ~( ~BitConverter.ToUInt32( buffer, i ) ^ keyA ) );
                mem.Write(~( ~BitConverter.ToUInt32( buffer, i + 4 ) ^ keyB ) );
            }

            if ( cBytesRest != 0 ) {
                var keys = new Byte[8];
                System.Array.Copy( BitConverter.GetBytes( keyA ), 0, keys, 0, 4 );
                System.Array.Copy( BitConverter.GetBytes( keyB ), 0, keys, 4, 4 );

                for ( var i = 0; i < cBytesRest; ++i ) {
                    mem.Write((Byte)~( ~buffer[(cBytes - cBytesRest) + i] ^ keys[i] ) );
                }
            }
        }

        /// <summary>
        /// Copies exactly Marshal.SizeOf(structType) bytes from offset into a new array and pins it
        /// so PtrToStructure reads a fixed address. The pin is freed once the managed copy exists;
        /// Array.Copy throws if fewer bytes remain past offset.
        /// </summary>
        private object ConvertToStruct( byte[] array, int offset, Type structType )
        {
            int size = Marshal.SizeOf( structType );
            byte[] target = new byte[size];
            Array.Copy( array, offset, target, 0, size );

            var pinned = GCHandle.Alloc( target, GCHandleType.Pinned );
            var obj = Marshal.PtrToStructure( pinned.AddrOfPinnedObject(), structType );
            pinned.Free();

            return obj;
        }
    }
}
