namespace Renrilio.Torravo.WebToolkit {
	/// <summary>
	/// Form used to show the Torravo Web Controls licensing information
	/// such as allowed applications and scanners.
	/// </summary>
	internal class SecurityForm : System.Windows.Forms.Form {
		#region Constants
		/// <summary>
		/// The text side margin,  25 px.
		/// </summary>
		private const int LeftRightTextMargin = 25;

		/// <summary>
		/// The text top and bottom margin, 10 px
		/// </summary>
		private const int TopBottomTextMargin = 10;

		/// <summary>
		/// Constant indicating that the SetRect windows API should be called to
		/// set the editable area of the text field to the specified values
		/// </summary>
		private const int EMSETRECT = 0xb3;

		/// <summary>
		/// Constant identifying the HitTest windows message.
		/// </summary>
		private const int WMNCHITTEST = (0x84);

		/// <summary>
		/// Constant identifying Non client area of the window.
		/// </summary>
		private const int HTCAPTION = (0x2);
		#endregion

		#region Structs
		/// <summary>
		/// Structure used for (SendMessage) Rect Event
		/// </summary>
		public struct RECT {
			/// <summary>
			/// Left of the rect.
			/// </summary>
			public int Left;

			/// <summary>
			/// Top of the rect.
			/// </summary>
			public int Top;

			/// <summary>
			/// Right of the rect.
			/// </summary>
			public int Right;

			/// <summary>
			/// Bottom of the rect.
			/// </summary>
			public int Bottom;

			/// <summary>
			/// Creates a instance of the struct with the given rect.
			/// </summary>
			/// <param name="rc">Rect to be used.</param>
			public RECT(System.Drawing.Rectangle rc) {
				// EM_SETRECT expects right and bottom edges, not width and height.
				Left = rc.Left;
				Top = rc.Top;
				Right = rc.Right;
				Bottom = rc.Bottom;
			}
		}
		#endregion

		#region Fields
		/// <summary>
		/// Stores the form's background image.
		/// </summary>
		private System.Drawing.Bitmap background;

		/// <summary>
		/// Stores the form's session.
		/// </summary>
		private Session session;

		/// <summary>
		/// Indicates whether the form should be shown silently.
		/// </summary>
		private bool testMode;

		/// <summary>
		/// Stores the application name.
		/// </summary>
		private string application;

		/// <summary>
		/// Stores the list of licensed scanners.
		/// </summary>
		private string licensedScanners;
		private System.Windows.Forms.Button cancel;
		#endregion

		#region Components
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label copyright;
		private System.Windows.Forms.Button allow;
		private AntiAliasLabel mainTitle;
		private AntiAliasLabel scannerAccess;
		private System.Windows.Forms.RichTextBox message;
		#endregion

		#region Methods
		/// <summary>
		/// The sendmessage used for the SetRect event.
		/// </summary>
		/// <param name="window">Handle of the window on which the messages should be sent.</param>
		/// <param name="message">The message to send.</param>
		/// <param name="param">Message parameter.</param>
		/// <param name="rect">RECT struct.</param>
		[System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "SendMessage", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		private static extern int SendMessageRefRect(System.IntPtr window, uint message, int param, ref RECT rect);
		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="Renrilio.Torravo.WebToolkit.SecurityForm"/> class.
		/// </summary>
		/// <param name="session">New session</param>
		/// <param name="application">Application name.</param>
		/// <param name="licensedScanners">List of allowed scanners.</param>
		/// <param name="hideRENRILIO">Indicates if RENRILIO should be ommited</param>
		/// <param name="testMode">Indicates if form should be allowed to open.</param>
		public SecurityForm(Session session, string application, string licensedScanners, bool hideRENRILIO, bool testMode) {
			InitializeComponent();

			this.application = application;
			this.licensedScanners = licensedScanners;

			this.ShowInTaskbar = false;

			this.testMode = testMode;
			this.session = session;
		}
		#endregion

		#region Message Processor Methods
		/// <summary>
		/// Process windows messages.
		/// </summary>
		/// <param name="m">Message Parameter</param>
		protected override void WndProc(ref System.Windows.Forms.Message m) {
			if (m.Msg == WMNCHITTEST) {
				// LParam packs the screen x in its low 16 bits and y in its high 16 bits, which
				// the Point(int) constructor splits.
				System.Drawing.Point p = PointToClient(new System.Drawing.Point(m.LParam.ToInt32()));
				// come in with the mouse to allow the user to drag the form around.
				if (ClientRectangle.Contains(p)) {
					// Reporting the client area as caption lets the user drag the borderless form
					// from any point. Child controls get their own hit tests, so the buttons still
					// take clicks.
					m.Result = new System.IntPtr(HTCAPTION);
					return;
				}
			}

			base.WndProc(ref m);
		}
		#endregion

		#region Event Processing
		/// <summary>
		/// Handles the click event of cancel button.
		/// </summary>
		/// <param name="sender">Message sender.</param>
		/// <param name="e">Event arguments.</param>
		private void Cancel_Click(object sender, System.EventArgs e) {
			DialogResult = System.Windows.Forms.DialogResult.Cancel;
			Close();
		}

		/// <summary>
		/// Handles the click event of allow button.
		/// </summary>
		/// <param name="sender">Message sender.</param>
		/// <param name="e">Event arguments.</param>
		private void Allow_Click(object sender, System.EventArgs e) {
			DialogResult = System.Windows.Forms.DialogResult.OK;
			Close();
		}

		/// <summary>
		/// Handles the load event of the form.
		/// </summary>
		/// <param name="sender">Message sender.</param>
		/// <param name="e">Event arguments.</param>
		private void SecurityForm_Load(object sender, System.EventArgs e) {
			// Localizes before message.Text is formatted below, so the localized text is the
			// format string. Only child controls are localized, not the form's own Text.
			LocalizeForm(this);

			// This sets the culture of the calling thread, and it stays set after the dialog
			// closes.
			System.Threading.Thread.CurrentThread.CurrentCulture = session.CultureInfo;
			System.Threading.Thread.CurrentThread.CurrentUICulture = session.CultureInfo;

			// {0} receives the application name and {1} the licensed scanner list.
			message.Text = string.Format(System.Threading.Thread.CurrentThread.CurrentUICulture, message.Text, application, licensedScanners);

			// Red font is appropriate for invalid usage.
			int indexOfAppName = message.Text.IndexOf(Properties.Resources.SecurityUIUnlicensedApplicationText);
			// Highlights only when no scanners are licensed. The red bold run starts where the
			// unlicensed-application text begins and spans as many characters as the application
			// name.
			if (indexOfAppName != -1) {
				if (string.IsNullOrEmpty(licensedScanners)) {
					message.Select(indexOfAppName, application.Length);
					message.SelectionColor = System.Drawing.Color.Red;
					message.SelectionFont = new System.Drawing.Font(message.SelectionFont, System.Drawing.FontStyle.Bold);
				}
			}

			// Insets the text area 25 px left and right and 10 px top and bottom: a 400x200 box
			// gives a 350x180 area at (25, 10).
			System.Drawing.Rectangle messageRect = new System.Drawing.Rectangle(LeftRightTextMargin, TopBottomTextMargin, message.Size.Width - LeftRightTextMargin * 2, message.Size.Height - TopBottomTextMargin * 2);
			RECT showRect = new RECT(messageRect);

			// Send the SetRect event to the rich text box to set the bounds of the text allowed to edit in the rich text box.
			SendMessageRefRect(message.Handle, EMSETRECT, 0, ref showRect);

			// Simulate an allow buttom click when running test mode.
			if (testMode) {
				// Sets DialogResult to OK and closes the form from within Load.
				Allow_Click(this, new System.EventArgs());
			}
		}

		/// <summary>
		/// Clean up the form resources.
		/// </summary>
		/// <param name="sender">Message sender.</param>
		/// <param name="e">Event arguments.</param>
		private void SecurityForm_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e) {
			if (background != null) {
				background.Dispose();
				background = null;
			}
		}
		#endregion

		#region Helper Methods
		/// <summary>
		/// Localizes the form's controls using the supplied session.
		/// </summary>
		private void LocalizeForm(System.Windows.Forms.Control control) {
			// Recurses depth-first so the text of every nested control is localized too.
			foreach (System.Windows.Forms.Control child in control.Controls) {
				child.Text = session.GetLocalized(child.Text);
				if (child.Controls.Count > 0) {
					LocalizeForm(child);
				}
			}
		}
		#endregion

		#region Dispose
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SecurityForm));
			this.cancel = new System.Windows.Forms.Button();
			this.copyright = new System.Windows.Forms.Label();
			this.allow = new System.Windows.Forms.Button();
			this.mainTitle = new Renrilio.Torravo.WebToolkit.AntiAliasLabel();
			this.scannerAccess = new Renrilio.Torravo.WebToolkit.AntiAliasLabel();
			this.message = new System.Windows.Forms.RichTextBox();
			this.SuspendLayout();
			// 
			// cancel
			// 
			resources.ApplyResources(this.cancel, "cancel");
			this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancel.Name = "cancel";
			this.cancel.UseVisualStyleBackColor = true;
			this.cancel.Click += new System.EventHandler(this.Cancel_Click);
			// 
			// copyright
			// 
			resources.ApplyResources(this.copyright, "copyright");
			this.copyright.BackColor = System.Drawing.Color.Transparent;
			this.copyright.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(93)))), ((int)(((byte)(93)))), ((int)(((byte)(93)))));
			this.copyright.Name = "copyright";
			// 
			// allow
			// 
			resources.ApplyResources(this.allow, "allow");
			this.allow.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.allow.Name = "allow";
			this.allow.UseVisualStyleBackColor = true;
			this.allow.Click += new System.EventHandler(this.Allow_Click);
			// 
			// mainTitle
			// 
			resources.ApplyResources(this.mainTitle, "mainTitle");
			this.mainTitle.BackColor = System.Drawing.Color.Transparent;
			this.mainTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(24)))), ((int)(((byte)(53)))), ((int)(((byte)(122)))));
			this.mainTitle.Name = "mainTitle";
			this.mainTitle.UseMnemonic = false;
			// 
			// scannerAccess
			// 
			resources.ApplyResources(this.scannerAccess, "scannerAccess");
			this.scannerAccess.BackColor = System.Drawing.Color.Transparent;
			this.scannerAccess.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(24)))), ((int)(((byte)(53)))), ((int)(((byte)(122)))));
			this.scannerAccess.Name = "scannerAccess";
			this.scannerAccess.UseMnemonic = false;
			// 
			// message
			// 
			resources.ApplyResources(this.message, "message");
			this.message.BackColor = System.Drawing.SystemColors.Control;
			this.message.Name = "message";
			this.message.ReadOnly = true;
			// 
			// SecurityForm
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackgroundImage = global::Renrilio.Torravo.WebToolkit.Properties.Resources.AboutCopyrightSecurityBG;
			this.CancelButton = this.cancel;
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
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SecurityForm_FormClosed);
			this.Load += new System.EventHandler(this.SecurityForm_Load);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
