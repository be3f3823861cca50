namespace Unpacker
{
    partial class Form1
    {
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing )
        {
            if ( disposing && ( components != null ) ) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( Form1 ) );
            this.cbArchive = new System.Windows.Forms.ComboBox();
            this.btnUnpack = new System.Windows.Forms.Button();
            this.lblArchive = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.label1 = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.tbOutDir = new System.Windows.Forms.TextBox();
            this.rbHnD = new System.Windows.Forms.RadioButton();
            this.rbMaf = new System.Windows.Forms.RadioButton();
            this.rbCha = new System.Windows.Forms.RadioButton();
            this.cbOverwrite = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // cbArchive
            // 
            this.cbArchive.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbArchive.FormattingEnabled = true;
            this.cbArchive.Location = new System.Drawing.Point(15, 83);
            this.cbArchive.Name = "cbArchive";
            this.cbArchive.Size = new System.Drawing.Size(255, 21);
            this.cbArchive.TabIndex = 1;
            // 
            // btnUnpack
            // 
            this.btnUnpack.Location = new System.Drawing.Point(103, 177);
            this.btnUnpack.Name = "btnUnpack";
            this.btnUnpack.Size = new System.Drawing.Size(72, 23);
            this.btnUnpack.TabIndex = 4;
            this.btnUnpack.Text = "Unpack";
            this.btnUnpack.UseVisualStyleBackColor = true;
            this.btnUnpack.Click += new System.EventHandler(this.btnUnpack_Click);
            // 
            // lblArchive
            // 
            this.lblArchive.AutoSize = true;
            this.lblArchive.Location = new System.Drawing.Point(15, 66);
            this.lblArchive.Name = "lblArchive";
            this.lblArchive.Size = new System.Drawing.Size(43, 13);
            this.lblArchive.TabIndex = 4;
            this.lblArchive.Text = "Archive";
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(15, 177);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(255, 20);
            this.progressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBar.TabIndex = 5;
            this.progressBar.Visible = false;
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler( this.backgroundWorker1_DoWork );
            this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler( this.backgroundWorker1_ProgressChanged );
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler( this.backgroundWorker1_RunWorkerCompleted );
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(15, 112);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(84, 13);
            this.label1.TabIndex = 7;
            this.label1.Text = "Output Directory";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(248, 128);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(22, 22);
            this.button1.TabIndex = 2;
            this.button1.Text = "..";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // tbOutDir
            // 
            this.tbOutDir.Location = new System.Drawing.Point(15, 129);
            this.tbOutDir.Name = "tbOutDir";
            this.tbOutDir.ReadOnly = true;
            this.tbOutDir.Size = new System.Drawing.Size(227, 20);
            this.tbOutDir.TabIndex = 0;
            this.tbOutDir.TabStop = false;
            // 
            // rbHnD
            // 
            this.rbHnD.Appearance = System.Windows.Forms.Appearance.Button;
            this.rbHnD.AutoSize = true;
            this.rbHnD.Image = ( (System.Drawing.Image)( resources.GetObject( "rbHnD.Image" ) ) );
            this.rbHnD.Location = new System.Drawing.Point(72, 16);
            this.rbHnD.Name = "rbHnD";
            this.rbHnD.Size = new System.Drawing.Size(38, 38);
            this.rbHnD.TabIndex = 0;
            this.rbHnD.UseVisualStyleBackColor = true;
            this.rbHnD.CheckedChanged += new System.EventHandler(this.rbHnD_CheckedChanged);
            // 
            // rbMaf
            // 
            this.rbMaf.Appearance = System.Windows.Forms.Appearance.Button;
            this.rbMaf.AutoSize = true;
            this.rbMaf.Image = ( (System.Drawing.Image)( resources.GetObject( "rbMaf.Image" ) ) );
            this.rbMaf.Location = new System.Drawing.Point(120, 16);
            this.rbMaf.Name = "rbMaf";
            this.rbMaf.Size = new System.Drawing.Size(38, 38);
            this.rbMaf.TabIndex = 1;
            this.rbMaf.UseVisualStyleBackColor = true;
            this.rbMaf.CheckedChanged += new System.EventHandler(this.rbMaf_CheckedChanged);
            // 
            // rbCha
            // 
            this.rbCha.Appearance = System.Windows.Forms.Appearance.Button;
            this.rbCha.AutoSize = true;
            this.rbCha.Image = ( (System.Drawing.Image)( resources.GetObject( "rbCha.Image" ) ) );
            this.rbCha.Location = new System.Drawing.Point(168, 16);
            this.rbCha.Name = "rbCha";
            this.rbCha.Size = new System.Drawing.Size(38, 38);
            this.rbCha.TabIndex = 2;
            this.rbCha.UseVisualStyleBackColor = true;
            this.rbCha.CheckedChanged += new System.EventHandler(this.rbCha_CheckedChanged);
            // 
            // cbOverwrite
            // 
            this.cbOverwrite.AutoSize = true;
            this.cbOverwrite.Location = new System.Drawing.Point(17, 156);
            this.cbOverwrite.Name = "cbOverwrite";
            this.cbOverwrite.Size = new System.Drawing.Size(134, 17);
            this.cbOverwrite.TabIndex = 3;
            this.cbOverwrite.Text = "Overwrite Existing Files";
            this.cbOverwrite.UseVisualStyleBackColor = true;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 211);
            this.Controls.Add(this.cbOverwrite);
            this.Controls.Add(this.rbCha);
            this.Controls.Add(this.rbMaf);
            this.Controls.Add(this.rbHnD);
            this.Controls.Add(this.tbOutDir);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.lblArchive);
            this.Controls.Add(this.btnUnpack);
            this.Controls.Add(this.cbArchive);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ( (System.Drawing.Icon)( resources.GetObject( "$this.Icon" ) ) );
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.Text = "DTA Unpacker";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ComboBox cbArchive;
        private System.Windows.Forms.Button btnUnpack;
        private System.Windows.Forms.Label lblArchive;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.TextBox tbOutDir;
        private System.Windows.Forms.RadioButton rbMaf;
        private System.Windows.Forms.RadioButton rbHnD;
        private System.Windows.Forms.RadioButton rbCha;
        private System.Windows.Forms.CheckBox cbOverwrite;
    }
}
