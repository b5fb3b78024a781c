/*
 * Shows an update-notification dialog and builds title strings from the running application's
 * version. checkversion downloads a CSV line through WebUtil, compares its third field with the
 * current version part by part and, when the remote version is newer, fetches release notes,
 * builds this form, stores it in the static instance and shows it modally. The close button closes
 * and disposes that instance. The link opens the download address only when it is an absolute http
 * or https URI, then the application exits.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;


namespace IxneTo
{
	public class Version : System.Windows.Forms.Form
	{
		/// <summary>
		/// Set by checkversion just before ShowDialog and disposed by btnClose_Click.
		/// </summary>
		private static Version instance;
		static public Color red = ColorTranslator.FromHtml("#ED2939");
		static public Color yellow = ColorTranslator.FromHtml("Yellow");
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Label lblText;
		private System.Windows.Forms.LinkLabel lnklblDownload;
		private System.Windows.Forms.Button btnClose;
        private RichTextBox textbox_releasenote;

        public Version(string url,string product_name,string releasenote)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			this.lnklblDownload.Text = url;
            textbox_releasenote.Text = releasenote;
			this.lblText.Text = "Une nouvelle version de " + product_name + " est disponible:";
            // Build and Revision are -1 when ProductVersion has only two parts, so "1.2" gives
            // "v.1.2   build: -1.-1".
            System.Version version = new System.Version(Application.ProductVersion);
            this.Text = Application.ProductName + " - v." + version.Major.ToString() + "." + version.Minor.ToString()
                            + "   build: " + version.Build.ToString() + "." + version.Revision.ToString();
        }

        /// <summary>
        /// With an empty extra the name is followed by two spaces, as in "App  - v.1.2   build:
        /// 3.4".
        /// </summary>
        public static string EmitHeader() {
            return EmitHeader("");
        }

        public static string EmitHeader(string xtra)
        {
            System.Version version = new System.Version(Application.ProductVersion);
            return Application.ProductName + " " + xtra + " - v." + version.Major.ToString() + "." + version.Minor.ToString()
                        + "   build: " + version.Build.ToString() + "." + version.Revision.ToString();
        }

		public static bool checkversion()
		{
			System.Version version = new System.Version(Application.ProductVersion);
            // Only the first line is read; its fields are used as download URL, product name and
            // version, in that order.
            string[] lines = WebUtil.getWeb("software/?csv=1&product=" + Application.ProductName,false).Split('\n');
			if (lines.Length>0)
			{
                string[] fields = lines[0].Split(',');
                // Needs at least three comma-separated fields, otherwise no update is reported.
                if (fields.Length > 2)
				{
					string[] updateVerString = fields[2].Split('.');
					int[] currentVer = { version.Major, version.Minor, version.Build, version.Revision };

					for (int i = 0; i < Math.Min(currentVer.Length, updateVerString.Length); i++)
					{
						// A non-numeric version part throws a FormatException that reaches the
						// caller.
						int updatePart = Convert.ToInt32(updateVerString[i]);

						if (currentVer[i] < updatePart)
						{
							break;
						}
						else if (i == Math.Min(currentVer.Length, updateVerString.Length) - 1 && currentVer[i] >= updatePart)
						{
							return false;
						}

						// The current part is larger at an earlier position, as with 2.0 against
						// 1.9, so the remote version is older.
						if (currentVer[i] > updatePart)
						{
							return false;
						}
                    }



                    fields[2] = fields[2].Trim();
                    fields[1] = fields[1].Trim();

                    // The trimmed version and product name go inside single quotes in the query
                    // string.
                    string releasenote = WebUtil.getWeb("software/releasenote.php?ver='" + fields[2] + "'&product='" + fields[1] + "'",false);
                    instance = new Version(fields[0], fields[1], releasenote);
					// Blocks until the dialog is closed, then reports that an update was offered.
					instance.ShowDialog();
					return true;
				}
			}
			return false;
		}

		private void btnClose_Click(object sender, System.EventArgs e)
		{
			Close();
            // Disposes the form stored by checkversion, which is this form when it was opened from
            // there.
            instance.Dispose();
		}

		private void lnklblDownload_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			Uri link;
			// Any other text launches nothing, but the form still closes and the application still
			// exits.
			if (lnklblDownload.Text.Length > 0
				&& Uri.TryCreate(lnklblDownload.Text.Trim(), UriKind.Absolute, out link)
				&& (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps))
			{
				System.Diagnostics.Process.Start(link.AbsoluteUri);
			}
            Close();
            Application.Exit();
        }

		private void lblText_Click(object sender, System.EventArgs e)
		{

		}

		#region Windows Form Designer generated code
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
            this.lblText = new System.Windows.Forms.Label();
            this.lnklblDownload = new System.Windows.Forms.LinkLabel();
            this.btnClose = new System.Windows.Forms.Button();
            this.textbox_releasenote = new System.Windows.Forms.RichTextBox();
            this.SuspendLayout();
            // 
            // lblText
            // 
            this.lblText.AutoSize = true;
            this.lblText.Location = new System.Drawing.Point(12, 9);
            this.lblText.Name = "lblText";
            this.lblText.Size = new System.Drawing.Size(141, 13);
            this.lblText.TabIndex = 0;
            this.lblText.Text = "A newer version is available.";
            this.lblText.Click += new System.EventHandler(this.lblText_Click);
            // 
            // lnklblDownload
            // 
            this.lnklblDownload.AutoSize = true;
            this.lnklblDownload.Location = new System.Drawing.Point(12, 32);
            this.lnklblDownload.Name = "lnklblDownload";
            this.lnklblDownload.Size = new System.Drawing.Size(0, 13);
            this.lnklblDownload.TabIndex = 1;
            this.lnklblDownload.TabStop = true;
            this.lnklblDownload.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnklblDownload_LinkClicked);
            // 
            // btnClose
            // 
            this.btnClose.Location = new System.Drawing.Point(168, 144);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(75, 23);
            this.btnClose.TabIndex = 2;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // textbox_releasenote
            // 
            this.textbox_releasenote.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            this.textbox_releasenote.Location = new System.Drawing.Point(15, 63);
            this.textbox_releasenote.Name = "textbox_releasenote";
            this.textbox_releasenote.ReadOnly = true;
            this.textbox_releasenote.Size = new System.Drawing.Size(398, 75);
            this.textbox_releasenote.TabIndex = 25;
            this.textbox_releasenote.Text = "";
            // 
            // Version
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(425, 179);
            this.ControlBox = false;
            this.Controls.Add(this.textbox_releasenote);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.lnklblDownload);
            this.Controls.Add(this.lblText);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "Version";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "New Version available";
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
