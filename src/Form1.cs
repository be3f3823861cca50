/*
 * Lets the user pick one of three fixed archive tables with the image radio buttons, then an
 * archive and an output folder, and hands the unpacking to a BackgroundWorker. Choosing a button
 * calls OnGameChanged, which stores the table index in _gameID and fills the archive list.
 * btnUnpack_Click reads that index, checks the native library and the archive file in the working
 * directory, and passes a five-element argument array to the worker. DoWork runs
 * Helper.ProcessArchive off the UI thread, ProgressChanged moves the bar, and RunWorkerCompleted
 * reports an exception or plays a sound before bringing the button back.
 */
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System;
using System.Media;

namespace Unpacker
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Index into data of the table chosen by the radio buttons; only OnGameChanged sets it,
        /// and btnUnpack_Click reads it to find the selected archive's two keys. Tables 0, 1 and 2
        /// hold 15, 13 and 11 entries, and keys[0] and keys[1] become keyA and keyB for Helper.
        /// </summary>
        private int _gameID;
        // Dictionary<gameID, Dictionary<archive, keys[]>>
        private Dictionary<int, Dictionary<string, UInt32[]>> data = new Dictionary<int, Dictionary<string, UInt32[]>>
            {
                { 0, new Dictionary<string, UInt32[]>
                {
                    { "Lang%.dta",          new uint[] {0xA0A0A0A0, 0xA0A0A0A0} },
                    { "LangEnglish.dta",    new uint[] {0xA0A0A0A0, 0xA0A0A0A0} },
                    { "Maps.dta",           new uint[] {0xB438D0A5, 0xF26527FA} },
                    { "Maps_C.dta",         new uint[] {0xB038D0A0, 0xE26520FA} },
                    { "Maps_U.dta",         new uint[] {0xB038D1A1, 0xF26520FA} },
                    { "Missions.dta",       new uint[] {0x7654A3F0, 0x22BCDA98} },
                    { "Models.dta",         new uint[] {0x5D805259, 0x10ACB252} },
                    { "Others.dta",         new uint[] {0xEA85902A, 0x65F7AB23} },
                    { "Patch.dta",          new uint[] {0x5D805270, 0x10ACB252} },
                    { "PatchX01.dta",       new uint[] {0xA0A0A0A2, 0xA0A0A0A0} },
                    { "PatchX02.dta",       new uint[] {0xA0A0A0A3, 0xA0A0A0A0} },
                    { "PatchX03.dta",       new uint[] {0xA0A0A0A4, 0xA0A0A0A0} },
                    { "SabreSquadron.dta",  new uint[] {0xA0A0A0A1, 0xA0A0A0A0} },
                    { "Scripts.dta",        new uint[] {0x0AB4E72D, 0xCF761298} },
                    { "Sounds.dta",         new uint[] {0x4FE85106, 0x8D2965CA} },
                }},
                { 1, new Dictionary<string, UInt32[]>
                {
                    { "A0.dta",             new uint[] {0x467ACDE0, 0xD8D0A975} },
                    { "A1.dta",             new uint[] {0xDE7009CD, 0x3D98766C} },
                    { "A2.dta",             new uint[] {0x2D5085D4, 0x82A1C97B} },
                    { "A3.dta",             new uint[] {0x900CDBA8, 0x43876FEA} },
                    { "A4.dta",             new uint[] {0x900CDBA8, 0x43876FEA} },
                    { "A5.dta",             new uint[] {0x760CE652, 0xDEAC5342} },
                    { "A6.dta",             new uint[] {0x4BC97B2D, 0x64CD8D0A} },
                    { "A7.dta",             new uint[] {0xCDB76CE6, 0xD6FEA900} },
                    { "A8.dta",             new uint[] {0x5324ACE5, 0xD8DD8FAC} },
                    { "A9.dta",             new uint[] {0xACDA4783, 0x6FEE6324} },
                    { "AA.dta",             new uint[] {0xEDEAC652, 0x5342760C} },
                    { "AB.dta",             new uint[] {0x467ACDE0, 0xD8D0A975} },
                    { "AC.dta",             new uint[] {0x900CDBA8, 0x43876FEA} },
                }},
                { 2, new Dictionary<string, UInt32[]>
                {
                    { @"dta\Anims.dta",     new uint[] {0xDE75DDF2, 0xDEDC644B} },
                    { @"dta\Bin.dta",       new uint[] {0xDE75DDF2, 0xDEDC644B} },
                    { @"dta\Maps.dta",      new uint[] {0xDE75DDF2, 0xDEDC644B} },
                    { @"dta\Maps1.dta",     new uint[] {0xDE75DDF2, 0xDEDC644B} },
                    { @"dta\Missions.dta",  new uint[] {0xDE75DDF2, 0xDEDC644B} },
                    { @"dta\Models.dta",    new uint[] {0xDE75DDF2, 0xDEDC644B} },
                    { @"dta\Music.dta",     new uint[] {0xDE75DDF2, 0xDEDC644B} },
                    { @"dta\Shadows.dta",   new uint[] {0xDE75DDF2, 0xDEDC644B} },
                    { @"dta\Sounds.dta",    new uint[] {0xDE75DDF2, 0xDEDC644B} },
                    { @"dta\Tables.dta",    new uint[] {0xDE75DDF2, 0xDEDC644B} },
                    { @"ISData.dta",        new uint[] {0xDE75DDF2, 0xDEDC644B} },
                }},
            };

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Formats msg with prms through String.Format and shows it in a modal error box, then
        /// returns -1 so the call can serve as a failure result.
        /// </summary>
        public int ShowError( string msg, params object[] prms )
        {
            MessageBox.Show( String.Format( msg, prms ), "DTA Unpacker", MessageBoxButtons.OK, MessageBoxIcon.Error );

            return -1;
        }

        protected override void OnLoad( EventArgs e )
        {
            base.OnLoad(e);

            // Checking this button raises rbHnD_CheckedChanged, which calls OnGameChanged(0), so
            // the archive list is filled before Unpack can be pressed; without it cbArchive would
            // stay empty and SelectedItem would be null.
            rbHnD.Checked = true;
            // The default output folder is an Unpacked subfolder of the working directory, e.g.
            // C:\Games\Unpacked when started from C:\Games; since the box is read-only, only
            // button1_Click can change it.
            tbOutDir.Text = Path.Combine( Directory.GetCurrentDirectory(), "Unpacked" );
        }

        private void OnGameChanged( int gameID )
        {
            _gameID = gameID;

            // Clearing first keeps the previous table's names out of the list.
            cbArchive.Items.Clear();
            cbArchive.Items.AddRange( data[gameID].Keys.ToArray() );
            // Index 0 exists because every table in data is non-empty, so btnUnpack_Click never
            // sees a null SelectedItem.
            cbArchive.SelectedIndex = 0;
        }

        private void btnUnpack_Click( object sender, EventArgs e )
        {
            var archive = cbArchive.SelectedItem.ToString();
            // The keys are looked up here, before archive may be replaced by a full path below,
            // because data is keyed only by the listed name.
            var keys = data[_gameID][archive];

            // The relative name is resolved against the working directory; checking before the
            // worker starts turns a missing library into a message instead of a failure inside the
            // worker.
            if ( !File.Exists( "rwdata.dll" ) ) {
                ShowError( "Library 'rwdata.dll' missing." );
                return;
            }

            // Check if archive exists and if the archive is language, find it
            if ( archive.Contains("%") ) {
                // Only the entry containing % is treated as a pattern: the first Lang*.dta in the
                // working directory, as a full path, replaces it. With no match the name stays
                // Lang%.dta, and the File.Exists check below rejects it.
                var files = Directory.GetFiles( Directory.GetCurrentDirectory(), "Lang*.dta" );

                if ( files.Length > 0 )
                    archive = files[0];
            }

            // Other names are relative, so e.g. dta\Maps.dta is looked for in a dta subfolder of
            // the working directory.
            if ( !File.Exists( archive ) ) {
                ShowError( "Archive '{0}' missing.", archive );
                return;
            }

            // The bar takes the button's place while the worker runs; disabling the button also
            // prevents a second click, for which RunWorkerAsync would throw because the worker is
            // still busy.
            btnUnpack.Enabled = false;
            btnUnpack.Visible = false;
            progressBar.Visible = true;

            // The element order and types must match the casts at the top of
            // Helper.ProcessArchive: the archive name, keyA and keyB as boxed uint, the overwrite
            // flag, then the output folder.
            backgroundWorker1.RunWorkerAsync( new object[] { archive, keys[0], keys[1], 
                cbOverwrite.Checked, tbOutDir.Text } );
        }

        private void backgroundWorker1_DoWork( object sender, System.ComponentModel.DoWorkEventArgs e )
        {
            // Runs on a thread-pool thread. The worker is handed to Helper so it can call
            // ReportProgress, and any exception thrown here reaches RunWorkerCompleted as e.Error.
            Helper helper = new Helper( sender as System.ComponentModel.BackgroundWorker );

            helper.ProcessArchive( e.Argument as object[] );
        }

        private void backgroundWorker1_ProgressChanged( object sender, System.ComponentModel.ProgressChangedEventArgs e )
        {
            // Raised on the UI thread; Helper reports values from 0 to 100, which matches the
            // bar's default range.
            progressBar.Value = e.ProgressPercentage;
        }

        private void backgroundWorker1_RunWorkerCompleted( object sender, System.ComponentModel.RunWorkerCompletedEventArgs e )
        {
            // e.Error is set only when ProcessArchive threw; otherwise the system asterisk sound
            // marks completion.
            if ( e.Error != null )
                ShowError( "Unpacking failed: {0}", e.Error.Message );
            else
                SystemSounds.Asterisk.Play();

            // Undoes the changes btnUnpack_Click made before starting the worker, so another
            // archive can be unpacked.
            progressBar.Value = 0;
            progressBar.Visible = false;
            btnUnpack.Visible = true;
            btnUnpack.Enabled = true;
        }

        /// <summary>
        /// CheckedChanged fires both for the button being cleared and for the one being set. Each
        /// handler therefore acts only when its own button has become checked, loading table 0, 1
        /// or 2 once per switch.
        /// </summary>
        private void rbHnD_CheckedChanged( object sender, EventArgs e )
        {
            if ( rbHnD.Checked )
                OnGameChanged( 0 );
        }

        private void rbMaf_CheckedChanged( object sender, EventArgs e )
        {
            if ( rbMaf.Checked )
                OnGameChanged( 1 );
        }

        private void rbCha_CheckedChanged( object sender, EventArgs e )
        {
            if ( rbCha.Checked )
                OnGameChanged( 2 );
        }

        private void button1_Click( object sender, EventArgs e )
        {
            var dialog = new FolderBrowserDialog();

            // A cancelled dialog leaves the previous output folder unchanged.
            if ( dialog.ShowDialog() == DialogResult.OK )
                tbOutDir.Text = dialog.SelectedPath;
        }
    }
}
