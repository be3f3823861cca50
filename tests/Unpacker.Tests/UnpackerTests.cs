/*
 * Builds small archives on disk and checks that the Windows Forms front end Form1 and the Helper
 * unpacking routine list, find and extract them. Each test gets a fresh temp folder that becomes
 * the process's current directory, so relative names like "a.dta" and "out" resolve inside it.
 * Because the current directory is shared by the whole process, the assembly turns off parallel
 * test runs. WriteArchive encrypts an archive with a pair of keys, and Unpack hands the same keys
 * to Helper.ProcessArchive; the extracted files are then compared with Bytes regenerated from the
 * same lengths.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Unpacker.Tests
{
    public class UnpackerTests : IDisposable
    {
        /// <summary>
        /// Fixed stamp written into every file header; tests expect it back as an extracted file's
        /// local last write time, so it must round-trip through ToFileTime.
        /// </summary>
        private static readonly DateTime Time = new DateTime( 2020, 5, 17, 10, 30, 0 );
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder, which
        /// Dispose deletes with its contents.
        /// </summary>
        private readonly string _dir = Path.Combine( Path.GetTempPath(), "unpacker-" + Guid.NewGuid().ToString( "N" ) );

        public UnpackerTests()
        {
            Directory.CreateDirectory( _dir );
            // Relative archive and output paths land here, and the form builds its default output
            // folder from it, as StartListsTheFirstGamesArchives asserts.
            Directory.SetCurrentDirectory( _dir );
        }

        public void Dispose()
        {
            // Step out of the folder first so that it is no longer the current directory when it
            // is deleted.
            Directory.SetCurrentDirectory( Path.GetTempPath() );
            Directory.Delete( _dir, true );
        }

        [Fact]
        public void StartListsTheFirstGamesArchives()
        {
            using ( var form = new Form1() ) {
                form.Show();
                var archives = Find<ComboBox>( form, "cbArchive" );

                Assert.True( Find<RadioButton>( form, "rbHnD" ).Checked );
                // With the default rbHnD selection, the list holds 15 entries and the first one is
                // selected.
                Assert.Equal( 15, archives.Items.Count );
                Assert.Equal( 0, archives.SelectedIndex );
                Assert.Equal( Path.Combine( _dir, "Unpacked" ), Find<TextBox>( form, "tbOutDir" ).Text );
            }
        }

        [Fact]
        public void SwitchingGameListsItsArchives()
        {
            using ( var form = new Form1() ) {
                form.Show();
                var archives = Find<ComboBox>( form, "cbArchive" );

                // Checking a radio button runs its change handling at once, so the combo list has
                // already been replaced when the count is read.
                Find<RadioButton>( form, "rbMaf" ).Checked = true;
                Assert.Equal( 13, archives.Items.Count );
                Find<RadioButton>( form, "rbCha" ).Checked = true;
                Assert.Equal( 11, archives.Items.Count );
            }
        }

        [Fact]
        public void FolderButtonPutsTheChosenFolderInTheOutputBox()
        {
            using ( var form = new Form1() )
            using ( var timer = new System.Windows.Forms.Timer { Interval = 200 } ) {
                form.Show();
                // Mono's folder dialog is a form of its own: choose its first folder and press OK
                timer.Tick += ( s, e ) => {
                    // Stop first so the handler runs only once; the tick is delivered by the
                    // dialog's own message loop while the button click below is blocked showing
                    // it.
                    timer.Stop();
                    // The dialog is taken to be the most recently opened form.
                    var dialog = Application.OpenForms.Cast<Form>().Last();
                    var tree = dialog.Controls.OfType<TreeView>().Single();
                    tree.SelectedNode = tree.Nodes[0];
                    dialog.Controls.OfType<Button>().Single( b => b.Text == "OK" ).PerformClick();
                };
                timer.Start();
                Find<Button>( form, "button1" ).PerformClick();

                // The expected path assumes the dialog's first tree node is the desktop folder.
                Assert.Equal( Environment.GetFolderPath( Environment.SpecialFolder.Desktop ), Find<TextBox>( form, "tbOutDir" ).Text );
            }
        }

        [Fact]
        public void UnpackButtonFindsTheLanguageArchiveAndWritesItsFiles()
        {
            // Puts a copy of rwdata.dll from the test output folder in the working directory,
            // beside the archive.
            File.Copy( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "rwdata.dll" ), "rwdata.dll" );
            // The file name matches the pattern Lang%.dta that the combo selects by default; the
            // header stamp is later checked on the written file.
            WriteArchive( "LangTest.dta", "ISD0", 0xA0A0A0A0, 0xA0A0A0A0, ( "text.txt", Bytes( 13 ) ) );

            using ( var form = new Form1() ) {
                form.Show();
                Assert.Equal( "Lang%.dta", Find<ComboBox>( form, "cbArchive" ).SelectedItem );
                Find<Button>( form, "btnUnpack" ).PerformClick();

                var progress = Find<ProgressBar>( form, "progressBar" );
                var clock = Stopwatch.StartNew();
                // Unpacking runs on a background worker, and DoEvents lets its completion run and
                // hide the progress bar; the 30-second cap stops a stuck worker from hanging the
                // test.
                while ( progress.Visible && clock.Elapsed.TotalSeconds < 30 ) {
                    Application.DoEvents();
                    Thread.Sleep( 10 );
                }
                Assert.False( progress.Visible );
            }

            var written = Path.Combine( _dir, "Unpacked", "text.txt" );
            Assert.Equal( Bytes( 13 ), File.ReadAllBytes( written ) );
            Assert.Equal( Time, File.GetLastWriteTime( written ) );
        }

        [Theory]
        [InlineData( "ISD0", 0xB438D0A5u, 0xF26527FAu )]
        [InlineData( "ISD1", 0x467ACDE0u, 0xD8D0A975u )]
        public void BothLayoutsUnpackToTheirNamesAndBytes( string signature, uint keyA, uint keyB )
        {
            // The backslash in the second name checks that subfolders are created under the output
            // folder.
            WriteArchive( "a.dta", signature, keyA, keyB, ( "one.bin", Bytes( 16 ) ), ( @"sub\two.bin", Bytes( 21 ) ) );

            Unpack( "a.dta", keyA, keyB, false );

            Assert.Equal( Bytes( 16 ), File.ReadAllBytes( Path.Combine( "out", "one.bin" ) ) );
            Assert.Equal( Bytes( 21 ), File.ReadAllBytes( Path.Combine( "out", "sub", "two.bin" ) ) );
        }

        [Fact]
        public void ExistingFilesThatDifferAreKeptUnlessOverwriteAndNoEntryLeavesTheOutputFolder()
        {
            WriteArchive( "a.dta", "ISD0", 0xDE75DDF2, 0xDEDC644B,
                ( "same.txt", Bytes( 10 ) ), ( "keep.txt", Bytes( 11 ) ), ( @"..\evil.txt", Bytes( 12 ) ) );
            Directory.CreateDirectory( "out" );
            File.WriteAllText( Path.Combine( "out", "keep.txt" ), "mine" );
            File.WriteAllText( Path.Combine( "out", "same.txt" ), "old" );
            File.SetLastWriteTime( Path.Combine( "out", "same.txt" ), Time );

            // Without overwrite, same.txt already carries the entry's stamp and is replaced.
            // keep.txt has a different stamp, so it keeps its text and the archive copy goes to
            // keep.ver. The ..\ entry must not reach _dir, which is the parent of out.
            Unpack( "a.dta", 0xDE75DDF2, 0xDEDC644B, false );

            Assert.Equal( "mine", File.ReadAllText( Path.Combine( "out", "keep.txt" ) ) );
            Assert.Equal( Bytes( 11 ), File.ReadAllBytes( Path.Combine( "out", "keep.ver" ) ) );
            Assert.Equal( Bytes( 10 ), File.ReadAllBytes( Path.Combine( "out", "same.txt" ) ) );
            Assert.False( File.Exists( "evil.txt" ) );

            // With overwrite set, the differing keep.txt is replaced as well.
            Unpack( "a.dta", 0xDE75DDF2, 0xDEDC644B, true );

            Assert.Equal( Bytes( 11 ), File.ReadAllBytes( Path.Combine( "out", "keep.txt" ) ) );
        }

        private static T Find<T>( Form form, string name ) where T : Control
        {
            // Searches only the form's direct children by Name; a nested control gives null, and a
            // control of the wrong type throws InvalidCastException.
            return (T)form.Controls[name];
        }

        private void Unpack( string archive, uint keyA, uint keyB, bool overwrite )
        {
            var helper = new Helper( new BackgroundWorker { WorkerReportsProgress = true } );

            // The argument array carries the archive path, both keys, the overwrite flag and an
            // absolute output folder, and a result of zero is expected.
            Assert.Equal( 0, helper.ProcessArchive( new object[] { archive, keyA, keyB, overwrite, Path.Combine( _dir, "out" ) } ) );
        }

        private static byte[] Bytes( int count )
        {
            // The content depends on the length, for example 10 gives 10, 17, 24, so entries of
            // different sizes differ from their first byte; values past 255 wrap through the byte
            // cast.
            return Enumerable.Range( 0, count ).Select( i => (byte)( i * 7 + count ) ).ToArray();
        }

        // Writes an archive as the game's library reads it: signature, header, file headers each followed by the data, table
        private static void WriteArchive( string path, string signature, uint keyA, uint keyB, params (string Name, byte[] Data)[] files )
        {
            // In the ISD1 layout the head is 20 bytes instead of 16, and the name-length byte sits
            // at 28 instead of 24.
            bool isd0 = signature == "ISD0";
            var body = new MemoryStream();
            var table = new MemoryStream();
            // Skips the 4-byte signature and the head, so this is where the first file header
            // starts.
            int offset = isd0 ? 20 : 24;

            foreach ( var file in files ) {
                // Each header has 32 fixed bytes followed by the ASCII name: the file time at
                // bytes 8 to 15, the data length at 16 to 19, and zeros elsewhere.
                var header = new byte[32 + file.Name.Length];
                BitConverter.GetBytes( Time.ToFileTime() ).CopyTo( header, 8 );
                BitConverter.GetBytes( file.Data.Length ).CopyTo( header, 16 );
                header[isd0 ? 24 : 28] = (byte)file.Name.Length;
                Encoding.ASCII.GetBytes( file.Name ).CopyTo( header, 32 );

                // Each 28-byte table entry holds the header offset at byte 4 and the data offset
                // at byte 8.
                var item = new byte[28];
                BitConverter.GetBytes( offset ).CopyTo( item, 4 );
                BitConverter.GetBytes( offset + header.Length ).CopyTo( item, 8 );
                table.Write( item, 0, item.Length );

                // Every block is encrypted on its own, so the key position restarts at zero for
                // each block instead of following its place in the file.
                body.Write( Encrypt( header, keyA, keyB ), 0, header.Length );
                body.Write( Encrypt( file.Data, keyA, keyB ), 0, file.Data.Length );
                offset += header.Length + file.Data.Length;
            }

            var head = new byte[isd0 ? 16 : 20];
            // After the loop, offset is the point where the table begins, just past the last data
            // block.
            BitConverter.GetBytes( files.Length ).CopyTo( head, 0 );
            BitConverter.GetBytes( offset ).CopyTo( head, 4 );

            File.WriteAllBytes( path, Encoding.ASCII.GetBytes( signature ).Concat( Encrypt( head, keyA, keyB ) )
                .Concat( body.ToArray() ).Concat( Encrypt( table.ToArray(), keyA, keyB ) ).ToArray() );
        }

        private static byte[] Encrypt( byte[] data, uint keyA, uint keyB )
        {
            // Joins the keys into eight bytes, with keyA's bytes first on a little-endian machine;
            // XOR is its own inverse, so the same call also decrypts.
            var keys = BitConverter.GetBytes( (ulong)keyB << 32 | keyA );
            return data.Select( ( b, i ) => (byte)( b ^ keys[i % 8] ) ).ToArray();
        }
    }
}
