/*
 * A window gathers a SQL Server address, login and target database, copies them onto
 * Program.Deploy and shows a modal progress window while the deploy runs. The constructor fills
 * the controls from Program._params, falling back to Settings, and can start Deploy at once.
 * Deploy runs ConfigureDeploy, which copies the field values and re-registers the progress, error
 * and completion handlers, then calls Execute. Those handlers update the one shared _progress
 * window. Executor_Error and _deploy_Progress hand the work to that window's thread when called
 * from another thread.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Green.TelveVik;


#pragma warning disable 1591
namespace Green.DbTools
{
	public class _frmMain : System.Windows.Forms.Form
	{


		#region Controls

		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Panel _pnlControl;
		private System.Windows.Forms.LinkLabel _lnkSchema;
		private System.Windows.Forms.Label label10;
		private System.Windows.Forms.Panel pnlAuth;
		private System.Windows.Forms.TextBox _txtPassword;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.TextBox _txtUser;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.RadioButton _rbSQLAuth;
		private System.Windows.Forms.RadioButton _rbWinAuth;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox _txtServer;
		private System.Windows.Forms.LinkLabel _lnkData;
		private System.Windows.Forms.ComboBox _cmbDatabase;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.LinkLabel _lnkReadme;
		private System.Windows.Forms.LinkLabel _lnkSite;
		private System.Windows.Forms.Button _btnCancel;
		private System.Windows.Forms.Button _btnDeploy;
		private System.Windows.Forms.ErrorProvider _err;
		private System.Windows.Forms.PictureBox _pbBanner;
		private System.Windows.Forms.TextBox _txtNew;
		#endregion

		/// <summary>
		/// One progress window serves every Deploy run; Deploy calls Init on it before each run.
		/// </summary>
		frmProgress _progress=new frmProgress();

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) components.Dispose();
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(_frmMain));
			this._pnlControl = new System.Windows.Forms.Panel();
			this._btnCancel = new System.Windows.Forms.Button();
			this._btnDeploy = new System.Windows.Forms.Button();
			this._lnkSchema = new System.Windows.Forms.LinkLabel();
			this.label10 = new System.Windows.Forms.Label();
			this.pnlAuth = new System.Windows.Forms.Panel();
			this._txtPassword = new System.Windows.Forms.TextBox();
			this.label5 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this._txtUser = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this._rbSQLAuth = new System.Windows.Forms.RadioButton();
			this._rbWinAuth = new System.Windows.Forms.RadioButton();
			this.label1 = new System.Windows.Forms.Label();
			this._txtServer = new System.Windows.Forms.TextBox();
			this._lnkData = new System.Windows.Forms.LinkLabel();
			this._lnkSite = new System.Windows.Forms.LinkLabel();
			this._cmbDatabase = new System.Windows.Forms.ComboBox();
			this.label7 = new System.Windows.Forms.Label();
			this._lnkReadme = new System.Windows.Forms.LinkLabel();
			this._err = new System.Windows.Forms.ErrorProvider(this.components);
			this._pbBanner = new System.Windows.Forms.PictureBox();
			this._txtNew = new System.Windows.Forms.TextBox();
			this._pnlControl.SuspendLayout();
			this.pnlAuth.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this._err)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this._pbBanner)).BeginInit();
			this.SuspendLayout();
			// 
			// _pnlControl
			// 
			this._pnlControl.BackColor = System.Drawing.SystemColors.Control;
			this._pnlControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._pnlControl.Controls.Add(this._btnCancel);
			this._pnlControl.Controls.Add(this._btnDeploy);
			this._pnlControl.Dock = System.Windows.Forms.DockStyle.Bottom;
			this._pnlControl.Location = new System.Drawing.Point(0, 317);
			this._pnlControl.Name = "_pnlControl";
			this._pnlControl.Size = new System.Drawing.Size(390, 43);
			this._pnlControl.TabIndex = 0;
			// 
			// _btnCancel
			// 
			this._btnCancel.Location = new System.Drawing.Point(291, 8);
			this._btnCancel.Name = "_btnCancel";
			this._btnCancel.Size = new System.Drawing.Size(75, 23);
			this._btnCancel.TabIndex = 1;
			this._btnCancel.Text = "Exit";
			this._btnCancel.UseVisualStyleBackColor = true;
			this._btnCancel.Click += new System.EventHandler(this._btnCancel_Click);
			// 
			// _btnDeploy
			// 
			this._btnDeploy.Location = new System.Drawing.Point(15, 8);
			this._btnDeploy.Name = "_btnDeploy";
			this._btnDeploy.Size = new System.Drawing.Size(150, 23);
			this._btnDeploy.TabIndex = 0;
			this._btnDeploy.Text = "Deploy";
			this._btnDeploy.UseVisualStyleBackColor = true;
			this._btnDeploy.Click += new System.EventHandler(this._btnDeploy_Click);
			// 
			// _lnkSchema
			// 
			this._lnkSchema.AutoSize = true;
			this._lnkSchema.Location = new System.Drawing.Point(24, 88);
			this._lnkSchema.Name = "_lnkSchema";
			this._lnkSchema.Size = new System.Drawing.Size(97, 13);
			this._lnkSchema.TabIndex = 18;
			this._lnkSchema.TabStop = true;
			this._lnkSchema.Text = "Edit Schema Script";
			this._lnkSchema.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkSchema_LinkClicked);
			// 
			// label10
			// 
			this.label10.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label10.Location = new System.Drawing.Point(12, 65);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(153, 23);
			this.label10.TabIndex = 20;
			this.label10.Text = "Deploy Script                                                                                                                                                                                ";
			// 
			// pnlAuth
			// 
			this.pnlAuth.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.pnlAuth.Controls.Add(this._txtPassword);
			this.pnlAuth.Controls.Add(this.label5);
			this.pnlAuth.Controls.Add(this.label4);
			this.pnlAuth.Controls.Add(this._txtUser);
			this.pnlAuth.Location = new System.Drawing.Point(195, 185);
			this.pnlAuth.Name = "pnlAuth";
			this.pnlAuth.Size = new System.Drawing.Size(172, 62);
			this.pnlAuth.TabIndex = 28;
			this.pnlAuth.Visible = false;
			// 
			// _txtPassword
			// 
			this._txtPassword.Location = new System.Drawing.Point(59, 31);
			this._txtPassword.Name = "_txtPassword";
			this._txtPassword.PasswordChar = '*';
			this._txtPassword.Size = new System.Drawing.Size(100, 20);
			this._txtPassword.TabIndex = 3;
			// 
			// label5
			// 
			this.label5.AutoSize = true;
			this.label5.Location = new System.Drawing.Point(3, 34);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(53, 13);
			this.label5.TabIndex = 2;
			this.label5.Text = "Password";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(3, 6);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(29, 13);
			this.label4.TabIndex = 1;
			this.label4.Text = "User";
			// 
			// _txtUser
			// 
			this._txtUser.Location = new System.Drawing.Point(59, 3);
			this._txtUser.Name = "_txtUser";
			this._txtUser.Size = new System.Drawing.Size(100, 20);
			this._txtUser.TabIndex = 0;
			this._txtUser.Text = "sa";
			// 
			// label2
			// 
			this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label2.Location = new System.Drawing.Point(12, 136);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(153, 23);
			this.label2.TabIndex = 26;
			this.label2.Text = "Deploy to                                                                                                                                                                                      ";
			// 
			// _rbSQLAuth
			// 
			this._rbSQLAuth.AutoSize = true;
			this._rbSQLAuth.Location = new System.Drawing.Point(27, 220);
			this._rbSQLAuth.Name = "_rbSQLAuth";
			this._rbSQLAuth.Size = new System.Drawing.Size(150, 17);
			this._rbSQLAuth.TabIndex = 25;
			this._rbSQLAuth.Text = "SQL Server authentication";
			this._rbSQLAuth.UseVisualStyleBackColor = true;
			this._rbSQLAuth.CheckedChanged += new System.EventHandler(this.rbSQLAuth_CheckedChanged);
			// 
			// _rbWinAuth
			// 
			this._rbWinAuth.AutoSize = true;
			this._rbWinAuth.Checked = true;
			this._rbWinAuth.Location = new System.Drawing.Point(27, 192);
			this._rbWinAuth.Name = "_rbWinAuth";
			this._rbWinAuth.Size = new System.Drawing.Size(139, 17);
			this._rbWinAuth.TabIndex = 24;
			this._rbWinAuth.TabStop = true;
			this._rbWinAuth.Text = "Windows authentication";
			this._rbWinAuth.UseVisualStyleBackColor = true;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(24, 159);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(38, 13);
			this.label1.TabIndex = 23;
			this.label1.Text = "Server";
			// 
			// _txtServer
			// 
			this._txtServer.Location = new System.Drawing.Point(195, 156);
			this._txtServer.Name = "_txtServer";
			this._txtServer.Size = new System.Drawing.Size(172, 20);
			this._txtServer.TabIndex = 22;
			this._txtServer.Text = "localhost";
			// 
			// _lnkData
			// 
			this._lnkData.AutoSize = true;
			this._lnkData.Location = new System.Drawing.Point(24, 113);
			this._lnkData.Name = "_lnkData";
			this._lnkData.Size = new System.Drawing.Size(81, 13);
			this._lnkData.TabIndex = 29;
			this._lnkData.TabStop = true;
			this._lnkData.Text = "Edit Data Script";
			this._lnkData.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkData_LinkClicked);
			// 
			// _lnkSite
			// 
			this._lnkSite.AutoSize = true;
			this._lnkSite.BackColor = System.Drawing.Color.Transparent;
			this._lnkSite.Location = new System.Drawing.Point(257, 55);
			this._lnkSite.Name = "_lnkSite";
			this._lnkSite.Size = new System.Drawing.Size(114, 13);
			this._lnkSite.TabIndex = 34;
			this._lnkSite.TabStop = true;
			this._lnkSite.Text = "www.product-site.example";
			this._lnkSite.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkSite_LinkClicked);
			// 
			// _cmbDatabase
			// 
			this._cmbDatabase.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._cmbDatabase.FormattingEnabled = true;
			this._cmbDatabase.Location = new System.Drawing.Point(195, 259);
			this._cmbDatabase.Name = "_cmbDatabase";
			this._cmbDatabase.Size = new System.Drawing.Size(172, 21);
			this._cmbDatabase.TabIndex = 32;
			this._cmbDatabase.SelectedIndexChanged += new System.EventHandler(this._cmbDatabase_SelectedIndexChanged);
			this._cmbDatabase.DropDown += new System.EventHandler(this.cmbDatabase_dropdown);
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.Location = new System.Drawing.Point(24, 262);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(53, 13);
			this.label7.TabIndex = 31;
			this.label7.Text = "Database";
			// 
			// _lnkReadme
			// 
			this._lnkReadme.AutoSize = true;
			this._lnkReadme.Location = new System.Drawing.Point(199, 88);
			this._lnkReadme.Name = "_lnkReadme";
			this._lnkReadme.Size = new System.Drawing.Size(47, 13);
			this._lnkReadme.TabIndex = 34;
			this._lnkReadme.TabStop = true;
			this._lnkReadme.Text = "Readme";
			this._lnkReadme.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this._lnkReadMe_LinkClicked);
			// 
			// _err
			// 
			this._err.ContainerControl = this;
			// 
			// _pbBanner
			// 
			this._pbBanner.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._pbBanner.Dock = System.Windows.Forms.DockStyle.Top;
			this._pbBanner.Location = new System.Drawing.Point(0, 0);
			this._pbBanner.Name = "_pbBanner";
			this._pbBanner.Size = new System.Drawing.Size(390, 52);
			this._pbBanner.TabIndex = 35;
			this._pbBanner.TabStop = false;
			// 
			// _txtNew
			// 
			this._txtNew.HideSelection = false;
			this._txtNew.Location = new System.Drawing.Point(195, 284);
			this._txtNew.Name = "_txtNew";
			this._txtNew.Size = new System.Drawing.Size(172, 20);
			this._txtNew.TabIndex = 36;
			this._txtNew.Text = "(Specify here)";
			this._txtNew.Visible = false;
			// 
			// _frmMain
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.ClientSize = new System.Drawing.Size(390, 360);
			this.Controls.Add(this._txtNew);
			this.Controls.Add(this._lnkSite);
			this.Controls.Add(this._pbBanner);
			this.Controls.Add(this._lnkReadme);
			this.Controls.Add(this._cmbDatabase);
			this.Controls.Add(this.label7);
			this.Controls.Add(this._lnkData);
			this.Controls.Add(this.pnlAuth);
			this.Controls.Add(this.label2);
			this.Controls.Add(this._rbSQLAuth);
			this.Controls.Add(this._rbWinAuth);
			this.Controls.Add(this.label1);
			this.Controls.Add(this._txtServer);
			this.Controls.Add(this.label10);
			this.Controls.Add(this._lnkSchema);
			this.Controls.Add(this._pnlControl);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "_frmMain";
			this.Text = "TelveVik Deploy";
			this.Load += new System.EventHandler(this._frmMain_Load);
			this._pnlControl.ResumeLayout(false);
			this.pnlAuth.ResumeLayout(false);
			this.pnlAuth.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this._err)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this._pbBanner)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		/// <summary>
		/// Main constructor
		/// </summary>
		/// <param name="execute">If execute is true then the Deploy method is called</param>
		public _frmMain(bool execute)
		{		   
			     
			// SetControls writes into the controls, so it must run after InitializeComponent
			// creates them.
			InitializeComponent();
			SetControls();

			// With execute set, Deploy runs before the form is shown, so Visible is false and
			// ConfigureDeploy picks the database by operation type. This path skips IsValid.
			if (execute)
				Deploy(true);
		}
		/// <summary>
		/// Sets the properties of the controls on the form from the parameters and settings
		/// </summary>
		private void SetControls()
		{
			_txtUser.Text = Program._params.User != null ? Program._params.User : Settings.DefaultUser;
			// Windows authentication is chosen when the parameter asks for it, or when the user
			// name is empty and Settings.WinAuth is set. For example, an empty user with
			// Settings.WinAuth true selects Windows authentication.
			_rbWinAuth.Checked = Program._params.WinAuth || (_txtUser.Text.Length == 0 && Settings.WinAuth);
			_rbSQLAuth.Checked = !_rbWinAuth.Checked;
			_txtPassword.Text = (Program._params.Password != null) ? Program._params.Password : Settings.DefaultPassword;
			
			// The server is taken from the parameter, then from a non-blank default, then
			// "localhost". A DefaultServer of "  " gives "localhost".
			_txtServer.Text = (Program._params.Server != null) 
					? Program._params.Server 
					: (Settings.DefaultServer.Trim().Length > 0 
						? Settings.DefaultServer 
						: "localhost");

			string database = (Program._params.Database != null) ? Program._params.Database : Settings.DefaultDataBase;

			// In Deploy mode the only combo item is the "(New Database)" placeholder at index 0,
			// and the name goes into _txtNew instead.
			if (Settings.OperationType == "Deploy")
			{
				_cmbDatabase.Items.Add("(New Database)");
				_cmbDatabase.SelectedIndex = 0;
				_txtNew.Text = database;
				_txtNew.Visible = true;
			}
			else
			{
				// The handler is unhooked before SelectedIndex is set so it does not run here. It
				// is never hooked again, so in other modes the combo no longer controls whether
				// _txtNew is visible.
				_cmbDatabase.SelectedIndexChanged -= _cmbDatabase_SelectedIndexChanged;
				_cmbDatabase.Items.Add(database);
				_cmbDatabase.SelectedIndex = 0;
			}

			// DrawTextBanner draws on the Settings.Banner image itself and returns it.
			_pbBanner.Image = DrawTextBanner(Settings.Banner, Settings.BannerText);

			// The readme link is shown only when a readme resource name is set.
			_lnkReadme.Visible =  !(Settings.ReadmeResource.Length==0);

			if(!Settings.AllowEditSchema)
				_lnkSchema.Text="View Schema Script";
			
			if(!Settings.AllowEditData)
				_lnkData.Text="View Data Script";

		}

		private void _frmMain_Load(object sender, System.EventArgs e)
		{			
			_btnDeploy.Text =  Settings.OperationType;
		}
		/// <summary>
		/// Print the title text inside the banner.
		/// </summary>
		/// <param name="img">The banner image</param>
		/// <param name="text">The text to print</param>
		/// <returns>The same instance of img</returns>
		protected Image DrawTextBanner(Image img, string text)
		{		
			Graphics g= Graphics.FromImage(img);
			// Text starts at (20,5) in a box 15 pixels narrower and 10 pixels shorter than the
			// image.
			RectangleF rf = new RectangleF(new PointF(20,5),new SizeF(img.Width-15,img.Height-10));
			Font f =new Font(FontFamily.GenericSerif,14,FontStyle.Bold);
			Font f2 =new Font(FontFamily.GenericSerif,10,FontStyle.Bold);
			
			StringReader lines = new StringReader(text);
			string line = lines.ReadLine();
			
			// The first line uses the 14pt font and every later line uses the 10pt font.
			g.DrawString(line,f, Brushes.Black,rf);
			// ReadLine has already moved past the first line, so the loop draws only the remaining
			// lines.
			while(lines.Peek()>0)
			{
				// Each line goes down by the height of the previous line measured in the 14pt
				// font, plus 2 pixels, even when that line was drawn at 10pt.
				rf.Y+=g.MeasureString(line,f).Height+2;	
				line = lines.ReadLine() ;
				g.DrawString(line,f2, Brushes.Black,rf);
			}
			
			g.Dispose();
			f.Dispose();
			f2.Dispose();
			return img;
		}

		
		
		private void lnkSite_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			System.Diagnostics.Process.Start(Global.Settings.SiteUrl);
		}
		/// <summary>
		/// Gets the available databases. This Method is triggered when the user clicks the combo
		/// </summary>
		private void cmbDatabase_dropdown(object sender, System.EventArgs e)
		{			
			// The connection targets master and uses the current field values each time the list
			// opens, so changes to the server or login take effect on the next open.
			System.Data.SqlClient.SqlConnection conn = 
					Utils.GetConnection(_txtServer.Text,_rbWinAuth.Checked,
										_txtUser.Text,_txtPassword.Text,
											"master");
			try
			{
				_err.Clear();				
				_cmbDatabase.DataSource=null;
				conn.Open();				
				System.Data.DataTable dt = new System.Data.DataTable();
				System.Data.SqlClient.SqlDataAdapter da = 
					new System.Data.SqlClient.SqlDataAdapter("select [name] from sysdatabases ORDER BY [name] ASC",conn); 
				da.Fill(dt);
				// The placeholder row is put at index 0 so that index 0 still means "create new"
				// for _cmbDatabase_SelectedIndexChanged.
				if (Settings.OperationType=="Deploy")
				{
					System.Data.DataRow dr =dt.NewRow();
					dr[0]="(New Database)";
					dt.Rows.InsertAt(dr,0);
				}		

				_cmbDatabase.DataSource=dt;
				_cmbDatabase.DisplayMember="name";
			}
			catch
			{
				// Any failure, including a failed Open, marks the server field. The combo keeps no
				// data source because it was cleared above.
				_err.SetError(_txtServer,"Can't connect to server");				
			}
			finally
			{
				conn.Close();
			}
		}
		/// <summary>
		/// Shows or hide the panel with the Sql Server Authetication fields
		/// </summary>
		private void rbSQLAuth_CheckedChanged(object sender, System.EventArgs e)
		{
			pnlAuth.Visible=((RadioButton)sender).Checked;
		}
		
		private void _lnkReadMe_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				Process.Start(Program.Deploy.ReadmeFile);
			}
			catch(Win32Exception)
			{
				MessageBox.Show(string.Format("No application is associated with the readme file ({0})!",
						Path.GetFileName(Program.Deploy.ReadmeFile)),"Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
			}
		}
		public bool isValidDb(string name)
		{
			name = name.Trim();
			// The name must match the pattern after trimming and must not contain "--". "my_db"
			// passes; "a--b" matches the pattern but fails the second check.
			return Regex.IsMatch( name,@"^[aA-zZ\-_][aA-zZ\-_0-9]*$") && !name.Contains("--");
		}
		/// <summary>
		/// Validates that server name and database name are valid
		/// </summary>
		/// <returns>true if name are valid, false otherwise</returns>
		public bool IsValid()
		{
			// Old markers are cleared first. Every check runs even after one fails, so each bad
			// field gets its own marker.
			_err.Clear();
			bool ret = true;
			
			if (!isValidDb(_txtServer.Text))
			{
				_err.SetError(_txtServer,"Invalid server");				
				ret=false;
			}						
			
			if (_cmbDatabase.Text.Length==0)
			{				
				ret=false;
				_err.SetError(_cmbDatabase,"*Required");
			}
			// The new-database name is checked only while its box is shown.
			if (_txtNew.Visible && !isValidDb(_txtNew.Text))
			{				
				ret=false;
				_err.SetError(_txtNew,"Invalid database.");
			}
							
			return ret;
		}

		private void lnkSchema_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{		
			// The file opens with its associated application. If that throws, it opens in notepad
			// instead.
			try
			{			
				Process.Start(Program.Deploy.SchemaFile);
			}
			catch
			{	
				Process.Start("notepad.exe",Program.Deploy.SchemaFile);
			}
		}

		private void lnkData_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{			
			try
			{				
				Process.Start(Program.Deploy.DataFile);
			}
			catch
			{	
				Process.Start("notepad.exe",Program.Deploy.DataFile);
			}
		}
		private void _btnCancel_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void _btnDeploy_Click(object sender, System.EventArgs e)
		{
			if (!IsValid()) 
				return;
			Deploy(false);					
		}
		
		/// <summary>
		/// The deploy method. Performs the deploy action or uninstall action
		/// </summary>
		/// <param name="closeProgress">If true then the form closes once the Progress form is closed</param>
		private void Deploy(bool closeProgress)
		{			
			ConfigureDeploy();			
			_progress.Init();
			// The progress window is shown only when Execute(true) returns true.
			if (Program.Deploy.Execute(true))
			{

				Program.Deploy.ProgressType = new ListViewProgress(_progress._lvProgress);
				_progress._progressBar.Maximum=Settings.TotalSteps;
				_progress._btnClose.Text="Cancel";
				_progress.StartTimeEstimator();
				// On the startup path (closeProgress true) the main form closes whatever the
				// dialog returns. From the button it closes only on OK.
				if (_progress.ShowDialog()==DialogResult.OK || closeProgress)
					Close();				
			}			
		}

		/// <summary>
		/// Configures the deploy properties and register metods to events
		/// </summary>
		private void ConfigureDeploy()
		{
			
			
			// When editing is not allowed, the script path is set to empty before the run.
			if (!Settings.AllowEditSchema)
				Program.Deploy.SchemaFile=string.Empty;
			
			if (!Settings.AllowEditData)
				Program.Deploy.DataFile=string.Empty;

			// When the form is hidden, the database comes from the operation type. When it is
			// visible, it comes from whichever control is showing the name.
			if (!Visible)
				Program.Deploy.Database = Settings.OperationType=="Deploy"
											?_txtNew.Text
											:_cmbDatabase.Text;
			else
				Program.Deploy.Database = _txtNew.Visible
											?_txtNew.Text
											:_cmbDatabase.Text;

			Program.Deploy.Server = _txtServer.Text;
			Program.Deploy.Password = _txtPassword.Text;
			Program.Deploy.User = _txtUser.Text;
			Program.Deploy.Winauth = _rbWinAuth.Checked; 
			// Each Deploy registers again, so the handlers of an earlier Deploy are removed first.
			Program.Deploy.Executor.Progress-=new TelveVik.ScriptExecuter.ProgressHandler(_deploy_Progress);
			Program.Deploy.work_complete-=new RunWorkerCompletedEventHandler(_deploy_work_complete);
			Program.Deploy.Executor.Error-=new TelveVik.ScriptExecuter.OnErrorHandler(Executor_Error);
			Program.Deploy.Executor.Progress+=new TelveVik.ScriptExecuter.ProgressHandler(_deploy_Progress);  
			Program.Deploy.work_complete+=new RunWorkerCompletedEventHandler(_deploy_work_complete);  
			Program.Deploy.Executor.Error+=new TelveVik.ScriptExecuter.OnErrorHandler(Executor_Error);
		}
		///<summary>
		///Event triggered every time an error is raised by ScriptExecutor
		///</summary>
		private void Executor_Error(Exception ex, string info)
		{
			// Scripts run on the deploy thread, which hands the error to the progress window's own
			// thread.
			if (_progress.InvokeRequired)
			{
				_progress.Invoke(new TelveVik.ScriptExecuter.OnErrorHandler(Executor_Error), ex, info);
				return;
			}

			// After the thread hand-off, the timer stops and the modal error dialog blocks this
			// thread. The run is then marked as failed and the process exit code is set to -1.
			Program.SetErrorLog();
			_progress.StopTimer();
			OnError frmError = new OnError();
			frmError.ErrorIcon=Settings.ErrorIcon;
			// The text is the exception message, a blank line, then the extra info. The same text
			// goes to Trace.
			frmError.ErrorText = ex.Message+Environment.NewLine+Environment.NewLine+info;
			Trace.WriteLine(frmError.ErrorText);
			frmError.ShowDialog();		
			_progress.HasErrors=true;
			Program._exitCode=-1;
		}
		/// <summary>
		/// Steps progress bar event
		/// </summary>
		private void _deploy_Progress(object sender, int e)
		{
			// Each event moves the bar one step no matter what e holds. The bar's Maximum was set
			// to Settings.TotalSteps.
			if (_progress._progressBar.InvokeRequired)
				_progress._progressBar.Invoke(new MethodInvoker(_progress._progressBar.PerformStep));
			else
				_progress._progressBar.PerformStep();		
		}
		/// <summary>
		/// Work Complete event
		/// </summary>
		private void _deploy_work_complete(object sender, RunWorkerCompletedEventArgs e)
		{
			// An error from the background work is rethrown here, so the updates below are
			// skipped.
			if (e.Error != null)
				throw e.Error;
			
			_progress._btnClose.Text="Close" ;
			// The bar is filled to its end even when fewer steps were reported.
			_progress._progressBar.Value=_progress._progressBar.Maximum;

			_progress.StopTimer();
			// HasErrors is taken from EndedInError when the run completes.
			_progress.HasErrors=Program.Deploy.EndedInError;
		}

		private void _cmbDatabase_SelectedIndexChanged(object sender, EventArgs e)
		{
			_txtNew.SelectAll();
			// _txtNew is shown only for index 0 in Deploy mode, which is the "(New Database)"
			// entry.
			_txtNew.Visible=(_cmbDatabase.SelectedIndex==0 && Settings.OperationType == "Deploy");
		}
	}
}
