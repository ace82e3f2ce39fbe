using System;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Underlay
{
	/// <summary>
	/// Opened by the attach dialog when a different file of the same name is already attached:
	/// names the file and the key it should take, which the user may change.
	/// </summary>
	internal class AttachNewKeyDialog : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label labelMessage;
		private System.Windows.Forms.TextBox textBoxKey;
		private System.Windows.Forms.Button btn_ok;
		private System.Windows.Forms.Button btn_cancel;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="key">the suggested key</param>
		/// <param name="file">the full path of the file being attached</param>
		/// <param name="displayName">the underlay type as shown in the dialogs</param>
		public AttachNewKeyDialog(string key, string file, string displayName)
		{
			InitializeComponent();

			this.Text = string.Format(LocalResources.GetString("IDS_ATTACHDIALOGTITLE"), displayName);
			labelMessage.Text = string.Format(LocalResources.GetString("IDS_NEWKEYMESSAGE"), file, key);
			textBoxKey.Text = key;
		}

		/// <summary>
		/// The key as the user left it in the text box
		/// </summary>
		public string Key
		{
			get { return textBoxKey.Text; }
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AttachNewKeyDialog));
			this.labelMessage = new System.Windows.Forms.Label();
			this.textBoxKey = new System.Windows.Forms.TextBox();
			this.btn_ok = new System.Windows.Forms.Button();
			this.btn_cancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelMessage
			// 
			resources.ApplyResources(this.labelMessage, "labelMessage");
			this.labelMessage.Name = "labelMessage";
			// 
			// textBoxKey
			// 
			resources.ApplyResources(this.textBoxKey, "textBoxKey");
			this.textBoxKey.Name = "textBoxKey";
			// 
			// btn_ok
			// 
			resources.ApplyResources(this.btn_ok, "btn_ok");
			this.btn_ok.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btn_ok.Name = "btn_ok";
			// 
			// btn_cancel
			// 
			resources.ApplyResources(this.btn_cancel, "btn_cancel");
			this.btn_cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btn_cancel.Name = "btn_cancel";
			// 
			// AttachNewKeyDialog
			// 
			this.AcceptButton = this.btn_ok;
			resources.ApplyResources(this, "$this");
			this.CancelButton = this.btn_cancel;
			this.Controls.Add(this.labelMessage);
			this.Controls.Add(this.textBoxKey);
			this.Controls.Add(this.btn_ok);
			this.Controls.Add(this.btn_cancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AttachNewKeyDialog";
			this.ShowInTaskbar = false;
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
