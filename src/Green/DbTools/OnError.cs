/*
 * A resizable error dialog that shows text in a read-only multiline box above a single Ok button.
 * Callers set the caption through the constructor, the message through ErrorText and the icon
 * through ErrorIcon. The Ok button is both accept and cancel button, so Enter, Esc or a click all
 * close it with DialogResult.Cancel.
 */
namespace Green.DbTools
{
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class OnError : Form
    {
        private Button _btnOk;
        private IContainer components;
        private TextBox _display;

        public OnError()
        {
            this.InitializeComponent();
        }

        public OnError(string caption)
        {
            this.InitializeComponent();
            this.Text = caption;
        }

        /// <summary>
        /// Write-only; the value replaces the form's own icon.
        /// </summary>
        public Icon ErrorIcon
        {
            set
            {
                base.Icon = value;
            }
        }

        public string ErrorText
        {
            get
            {
                return this._display.Text;
            }
            set
            {
                this._display.Text = value;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._btnOk = new Button();
            this._display = new TextBox();
            base.SuspendLayout();
            this._btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this._btnOk.DialogResult = DialogResult.Cancel;
            this._btnOk.Location = new Point(438, 300);
            this._btnOk.Name = "_btnOk";
            this._btnOk.Size = new Size(75, 23);
            this._btnOk.TabIndex = 0;
            this._btnOk.Text = "Ok";
            this._btnOk.UseVisualStyleBackColor = true;
            this._display.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this._display.BackColor = SystemColors.Window;
            this._display.Location = new Point(0, -1);
            this._display.Multiline = true;
            this._display.Name = "_display";
            this._display.ReadOnly = true;
            this._display.Size = new Size(526, 295);
            this._display.TabIndex = 1;
            base.AcceptButton = this._btnOk;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = this._btnOk;
            base.ClientSize = new Size(525, 335);
            base.Controls.Add(this._display);
            base.Controls.Add(this._btnOk);
            base.MinimizeBox = false;
            base.Name = "OnError";
            base.ShowInTaskbar = false;
            this.Text = "Error!";
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }
}
