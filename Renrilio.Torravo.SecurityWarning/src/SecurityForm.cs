using System;
using System.Windows.Forms;
using System.Drawing;
using Renrilio.Torravo.SecurityWarning;
using System.Runtime.InteropServices;
using System.Threading;

namespace Renrilio.Torravo.SecurityWarning
{
    /// <summary>
    /// Borderless warning dialog. DialogResult is OK for Allow and Cancel for Cancel or Escape.
    /// DisableSecurityWarning becomes true only if the user confirmed turning warnings off.
    /// </summary>
    public class SecurityForm : Form
    {
        #region Constants

        /// <summary>
        /// Margin space from left and right 
        /// </summary>
        private const int LeftRightTextMargin = 25;

        /// <summary>
        /// Margin space from top and bottom 
        /// </summary>
        private const int TopBottomTextMargin = 10;

        /// <summary>
        /// Message indicating the set rectangle configuration
        /// </summary>
        private const int EMSETRECT = 0x00B3;

        /// <summary>
        /// Message indicating the non client hit testing
        /// </summary>
        private const int WMNCHITTEST = 0x84;

        /// <summary>
        /// NCHITTEST message will return HTCAPTION value
        /// </summary>
        private const int HTCAPTION = 0x02;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor for the SecurityForm
        /// </summary>
        /// <param name="application">Name of the application</param>
        /// <param name="licensedScanners">Name of licensed scanners  </param>
        /// <param name="warnDisableOption">indicates whether warning should be showns</param>
        public SecurityForm(string application, string licensedScanners, bool warnDisableOption)
        {
            // The arguments are only stored here. They are used in Load, after the designer layout
            // has been applied.
            InitializeComponent();
            this.application = application;
            this.licensedScanners = licensedScanners;
            ShowInTaskbar = false;
            this.warnDisableOption = warnDisableOption;
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Holds application name
        /// </summary>
        string application = null;

        /// <summary>
        /// Holds licensed scanners
        /// </summary>
        string licensedScanners = null;

        /// <summary>
        /// Set true if Disable warning CheckBox should be available
        /// </summary>
        bool warnDisableOption = false;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Button cancel;
        private System.Windows.Forms.Label copyright;
        private System.Windows.Forms.Button allow;
        private AntiAliasLabel mainTitle;
        private AntiAliasLabel scannerAccess;
        private System.Windows.Forms.RichTextBox message;
        private System.Windows.Forms.CheckBox chkDisableWarning;

        #endregion

        #region Properties

        /// <summary>
        /// Stores the Disable security option flag
        /// </summary>
        public bool DisableSecurityWarning
        {
            // Defaults to false and changes only through the check box handler. Callers read it
            // after the dialog closes.
            get;
            set;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Get Struct RECT
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            /// <summary>
            /// Left region
            /// </summary>
            public int Left;
            
            /// <summary>
            /// Top region
            /// </summary>
            public int Top;

            /// <summary>
            /// Right region
            /// </summary>
            public int Right;

            /// <summary>
            /// Bottom region
            /// </summary>
            public int Bottom;

            /// <summary>
            /// Initializes the struct from rectangle
            /// </summary>
            /// <param name="rc">
            /// rectangle specifiying the left, top, right and bottom coordinates
            /// </param>
            public RECT(Rectangle rc)
            {
                this.Left = rc.Left;
                this.Top = rc.Top;
                this.Right = rc.Right;
                this.Bottom = rc.Bottom;
            }
        }

        /// <summary>
        /// Send message to window 
        /// </summary>
        /// <param name="window">window handler</param>
        /// <param name="message">type of message </param>
        /// <param name="param">additional data</param>
        /// <param name="rect">specifies the left, top, right and bottom coordinates of the rect</param>
        /// <returns>returns application-specific</returns>
        [DllImport("User32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        private static extern int SendMessageRefRect(IntPtr window, uint message, int param, ref RECT rect);
        
        /// <summary>
        /// overridden WndProc method, called whenever a windows message occurs
        /// </summary>
        /// <param name="m">message</param>
        protected override void WndProc(ref Message m)
        {
            // WM_NCHITTEST reaches the form only for points over the form itself, not over its
            // child controls, so the buttons, check box and message keep their normal input. With
            // no border, reporting those points as caption is what lets the user drag the window.
            if (m.Msg == WMNCHITTEST)
            {
                // LParam carries screen coordinates, x in the low word and y in the high word. The
                // Point(int) constructor unpacks them in that order.
                Point pt = this.PointToClient(new Point(m.LParam.ToInt32()));
                if (this.ClientRectangle.Contains(pt))
                {
                    // allow window dragging
                    m.Result = (IntPtr)HTCAPTION;
                    // Returning here skips the default handler, which would otherwise replace the
                    // caption result.
                    return;
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Event triggers when user clicks on Cancel button
        /// </summary>
        /// <param name="sender">Caller of this event</param>
        /// <param name="e">Events</param>
        void Cancel_Click(object sender, EventArgs e)
        {
            // The buttons also carry DialogResult values from the designer. Setting it before
            // Close makes the result the caller of ShowDialog reads explicit.
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Event triggers when user clicks on Allow button
        /// </summary>
        /// <param name="sender">Caller of this event</param>
        /// <param name="e">Events</param>
        void Allow_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        /// <summary>
        /// Event triggers on form load
        /// </summary>
        /// <param name="sender">Caller of this event</param>
        /// <param name="e">Events</param>        
        void SecurityForm_Load(object sender, EventArgs e)
        {
            // When the caller did not ask for the disable option, the check box stays hidden and
            // DisableSecurityWarning stays false.
            chkDisableWarning.Visible = warnDisableOption;

            // The message resource is a format string: {0} takes the application name and {1} the
            // licensed scanners. Styling must come after this assignment, because replacing Text
            // would drop formatting applied earlier.
            message.Text = string.Format(Thread.CurrentThread.CurrentUICulture, message.Text, application, licensedScanners);

            // IndexOf(string) compares using the current culture. The highlight covers
            // application.Length characters, starting where this resource text is found.
            int indexOfAppName = message.Text.IndexOf(Resource.SecurityUIUnlicensedApplicationText);
            
            // highlight the un-licensed application only when the console displays the message "An unlicensed..."
            // and not "Warning! An unlicensed..."
            if (indexOfAppName != -1 && string.IsNullOrEmpty(licensedScanners))
            {
                message.Select(indexOfAppName, application.Length);
                message.SelectionColor = Color.Red;
                // Mono's RichTextBox keeps the Font object itself, so it must stay undisposed.
                message.SelectionFont = new Font(message.SelectionFont, FontStyle.Bold);
            }

            // Set the rectangle to be effect to message box 
            Rectangle messageRect = new Rectangle(LeftRightTextMargin, TopBottomTextMargin,
                                                    message.Size.Width - 50,
                                                    message.Size.Height - 20);

            // For a 400 by 200 box this gives Left 25, Top 10, Right 375, Bottom 190. The 50 and
            // 20 subtracted are the margin on both sides of each axis, so the inset is even all
            // round.
            RECT showRect = new RECT(messageRect);

            // EM_SETRECT changes only the area the text is laid out in, not the control's bounds.
            // Reading Handle creates the window if needed. The return value is not used.
            SendMessageRefRect(this.message.Handle, EMSETRECT, 0, ref showRect);
        }

        /// <summary>
        /// Generates a warning message when check box is checked
        /// </summary>
        /// <param name="sender">Object which triggers the event</param>
        /// <param name="e">Event</param>
        private void chkDisableWarning_CheckedChanged(object sender, EventArgs e)
        {
            if (chkDisableWarning.Checked)
            {
                // Checking the box asks for confirmation first; only Yes sets the flag.
                if (MessageBox.Show(this, Resource.DisableWarningMessage,
                            "", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    DisableSecurityWarning = chkDisableWarning.Checked;
                }
                else
                {
                    // Unchecking raises this handler again, which takes the else branch and keeps
                    // the flag false.
                    chkDisableWarning.Checked = false;
                }
            }
            else
            {
                DisableSecurityWarning = false;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SecurityForm));
            this.cancel = new System.Windows.Forms.Button();
            this.copyright = new System.Windows.Forms.Label();
            this.allow = new System.Windows.Forms.Button();
            this.mainTitle = new AntiAliasLabel();
            this.scannerAccess = new AntiAliasLabel();
            this.message = new System.Windows.Forms.RichTextBox();
            this.chkDisableWarning = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // cancel
            // 
            this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.cancel, "cancel");
            this.cancel.Name = "cancel";
            this.cancel.UseVisualStyleBackColor = true;
            this.cancel.Click += new System.EventHandler(this.Cancel_Click);
            // 
            // copyright
            // 
            this.copyright.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.copyright, "copyright");
            this.copyright.ForeColor = System.Drawing.Color.FromArgb(93, 93, 93);
            this.copyright.Name = "copyright";
            // 
            // allow
            // 
            this.allow.DialogResult = System.Windows.Forms.DialogResult.OK;
            resources.ApplyResources(this.allow, "allow");
            this.allow.Name = "allow";
            this.allow.UseVisualStyleBackColor = true;
            this.allow.Click += new System.EventHandler(this.Allow_Click);
            // 
            // mainTitle
            // 
            this.mainTitle.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.mainTitle, "mainTitle");
            this.mainTitle.ForeColor = System.Drawing.Color.FromArgb(24, 53, 122);
            this.mainTitle.Name = "mainTitle";
            this.mainTitle.UseMnemonic = false;
            // 
            // scannerAccess
            // 
            this.scannerAccess.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.scannerAccess, "scannerAccess");
            this.scannerAccess.ForeColor = System.Drawing.Color.FromArgb(24, 53, 122);
            this.scannerAccess.Name = "scannerAccess";
            this.scannerAccess.UseMnemonic = false;
            // 
            // message
            // 
            this.message.BackColor = System.Drawing.SystemColors.Control;
            resources.ApplyResources(this.message, "message");
            this.message.Name = "message";
            this.message.ReadOnly = true;
            // 
            // chkDisableWarning
            // 
            resources.ApplyResources(this.chkDisableWarning, "chkDisableWarning");
            this.chkDisableWarning.BackColor = System.Drawing.Color.Transparent;
            this.chkDisableWarning.Name = "chkDisableWarning";
            this.chkDisableWarning.UseVisualStyleBackColor = false;
            this.chkDisableWarning.CheckedChanged += new System.EventHandler(this.chkDisableWarning_CheckedChanged);
            // 
            // SecurityForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = Resource.AboutCopyrightSecurityBG;
            this.CancelButton = this.cancel;
            this.Controls.Add(this.chkDisableWarning);
            this.Controls.Add(this.message);
            this.Controls.Add(this.scannerAccess);
            this.Controls.Add(this.mainTitle);
            this.Controls.Add(this.allow);
            this.Controls.Add(this.copyright);
            this.Controls.Add(this.cancel);
            this.ForeColor = System.Drawing.SystemColors.ControlText;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SecurityForm";
            this.ShowIcon = false;
            this.Load += new System.EventHandler(this.SecurityForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        #endregion
    }
}
