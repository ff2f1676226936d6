/*
 * Shows a progress dialog with a message list, a progress bar, a Close/Cancel button and a
 * time-left label. Other code fills the list and advances the bar. StartTimeEstimator reads the
 * bar's Maximum and starts a one-second timer; each tick re-estimates the time left from the bar's
 * Value until StopTimer. The constructor takes the form's monitor and releases it once the form
 * first becomes visible, so a thread that locks on the form waits until it is shown. Init resets
 * the list, bar and counters before a run.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;

using System.ComponentModel;

namespace Green.DbTools {
    /// <summary>
    /// Summary description for frmProgress.
    /// </summary>
    public class frmProgress : System.Windows.Forms.Form
    {
        /// <summary>
        /// True while the constructor's Monitor.Enter is still held, so the lock is released
        /// exactly once in frmProgress_VisibleChanged.
        /// </summary>
        private bool locked = true;

        /// <summary>
        ///Constructor
        ///</summary>
        public frmProgress()
        {
            Monitor.Enter(this);
            locked = true;
            InitializeComponent();
            // The icons are added in a fixed order, so image index 0 is progress, 1 is success and
            // 2 is error for list items.
            this._imgs1.Images.Clear();        
            this._imgs1.Images.Add(Settings.ProgressIcon.ToBitmap());
            this._imgs1.Images.Add(Settings.SuccessIcon.ToBitmap());
            this._imgs1.Images.Add(Settings.ErrorIcon.ToBitmap());

        }
       
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader4;

        /// <summary>
        ///List view displaying progress messages
        ///</summary>
        public System.Windows.Forms.ListView _lvProgress;

        /// <summary>
        ///Progress bar indicating estimated progress.
        ///</summary>
        public System.Windows.Forms.ProgressBar _progressBar;

        /// <summary>
        ///Close button
        ///</summary>
        public System.Windows.Forms.Button _btnClose;

        private System.Windows.Forms.ImageList _imgs1;

        private System.Windows.Forms.Label _lblTimeLeft;
        private System.Windows.Forms.Timer _timer;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                    components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.ListViewGroup listViewGroup1 = new System.Windows.Forms.ListViewGroup("Operations",System.Windows.Forms.HorizontalAlignment.Left);
            this._progressBar = new System.Windows.Forms.ProgressBar();
            this._lvProgress = new System.Windows.Forms.ListView();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this._imgs1 = new System.Windows.Forms.ImageList(this.components);
            this._btnClose = new System.Windows.Forms.Button();
            this._lblTimeLeft = new System.Windows.Forms.Label();
            this._timer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // _progressBar
            // 
            this._progressBar.Location = new System.Drawing.Point(12, 239);
            this._progressBar.Name = "_progressBar";
            this._progressBar.Size = new System.Drawing.Size(291, 16);
            this._progressBar.Step = 1;
            this._progressBar.TabIndex = 0;
            
            // 
            // _lvProgress
            // 
            this._lvProgress.BackColor = System.Drawing.SystemColors.Window;
            this._lvProgress.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader3,
            this.columnHeader4});
            listViewGroup1.Header = "Operations";
            listViewGroup1.Name = "listViewGroup1";
            this._lvProgress.Groups.AddRange(new System.Windows.Forms.ListViewGroup[] {
            listViewGroup1});
            this._lvProgress.Location = new System.Drawing.Point(12, 12);
            this._lvProgress.Name = "_lvProgress";
            this._lvProgress.Size = new System.Drawing.Size(291, 221);
            this._lvProgress.SmallImageList = this._imgs1;
            this._lvProgress.StateImageList = this._imgs1;
            this._lvProgress.TabIndex = 2;
            this._lvProgress.View = System.Windows.Forms.View.Details;
            // 
            // _imgs1
            // 
            this._imgs1.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
            this._imgs1.ImageSize = new System.Drawing.Size(16, 16);
            this._imgs1.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // _btnClose
            // 
            this._btnClose.Location = new System.Drawing.Point(12, 261);
            this._btnClose.Name = "_btnClose";
            this._btnClose.Size = new System.Drawing.Size(291, 23);
            this._btnClose.TabIndex = 3;
            this._btnClose.Text = "Close";
            this._btnClose.UseVisualStyleBackColor = true;
            this._btnClose.Click += new System.EventHandler(this._btnClose_Click);
            // 
            // _lblTimeLeft
            // 
            this._lblTimeLeft.AutoSize = true;
            this._lblTimeLeft.BackColor = System.Drawing.SystemColors.Window;
            
            this._lblTimeLeft.Location = new System.Drawing.Point(13, 199);
            this._lblTimeLeft.Name = "_lblTimeLeft";
            this._lblTimeLeft.Size = new System.Drawing.Size(0, 13);
            this._lblTimeLeft.TabIndex = 4;
            // 
            // _timer
            // 
            this._timer.Interval = 1000;
            this._timer.Tick += new System.EventHandler(this._timer_Tick);
            // 
            // frmProgress
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(315, 296);
            this.ControlBox = false;
            this.Controls.Add(this._lblTimeLeft);
            this.Controls.Add(this._btnClose);
            this.Controls.Add(this._lvProgress);
            this.Controls.Add(this._progressBar);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmProgress";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ScriptProgress";
            this.VisibleChanged += new System.EventHandler(this.frmProgress_VisibleChanged);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private bool _hasErrors;
        /// <summary>
        /// Indicates if errors were found during upgrade.
        /// </summary>
        public bool HasErrors
        {
            get { return _hasErrors; }
            set { _hasErrors = value; }
        }

        DateTime _startTime = DateTime.Now;
        public void Init()
        {
            this._lvProgress.Items.Clear();
            this._progressBar.Value = 0;
            // Starts at 1 so the first tick divides by one elapsed second, not zero.
            _secs = 1;
            _maxim = 0;
            _hasErrors = false;
        }
        private void _btnClose_Click(object sender, System.EventArgs e)
        {
            // The button reads "Cancel" only while a run is active; cancelling aborts the
            // deployment and sets the exit code to -1.
            if(this._btnClose.Text == "Cancel")
            {
                Program.Deploy.Abort();
                Program._exitCode = -1;
				this._btnClose.Text = "Close";

                StopTimer();
            }

            // Setting DialogResult closes a modally shown form, reporting Cancel when errors were
            // flagged and OK otherwise.
            this.DialogResult = this.HasErrors ? DialogResult.Cancel : DialogResult.OK;
        }

        public TimeSpan TimeLeft
        {
            set
            {
                if (value.Hours > 0)
                    this._lblTimeLeft.Text = string.Format("Time left: {0} h: {1} min: {2} seconds", value.Hours, value.Minutes, value.Seconds);
                else if (value.Minutes > 0)
                    this._lblTimeLeft.Text = string.Format("Time left: {0} min: {1} seconds", value.Minutes, value.Seconds);
                else
                    this._lblTimeLeft.Text = string.Format("Time left: {0} seconds", value.Seconds);
            }
        }

        Int32 _maxim = 0;
        public void StartTimeEstimator()
        {
            _maxim = this._progressBar.Maximum;
            _timer.Enabled = true;
            // The first guess allows 0.15 seconds per step, e.g. a Maximum of 200 gives 30
            // seconds.
            TimeLeft = TimeSpan.FromSeconds(0.15 * _maxim);
        }
        
        public void StopTimer()
        {
            _timer.Enabled = false;
            TimeLeft = TimeSpan.FromSeconds(0);
        }

        int _secs = 1;
        private void _timer_Tick(object sender, EventArgs e)
        {
            int pos = this._progressBar.Value;
            
            // Average steps per second since the estimator started; _secs counts ticks, one per
            // second.
            double speed = (double)pos / _secs;

            // Remaining steps divided by the speed, plus one second; e.g. Maximum 100 and Value 20
            // at _secs 5 give speed 4 and 80 / 4 + 1 = 21 seconds.
            double time = (_maxim - pos) / speed + 1; 

            // With no progress yet, speed is zero and the estimate infinite, or undefined when the
            // package counts no steps; the first guess stays until a step is done.
            if (double.IsInfinity(time) || double.IsNaN(time))
            {
                _secs++;
                return;
            }

            TimeLeft = TimeSpan.FromSeconds(time);

            _secs++;
        }

        private void frmProgress_VisibleChanged(object sender, EventArgs e)
        {
            Console.WriteLine(this.Visible);
            // Only the first time the form is shown releases the lock taken in the constructor;
            // later hide and show changes do nothing here.
            if (this.Visible && this.locked)
            {
                Monitor.Exit(this);
                locked = false;
            }
        }
    }
}
