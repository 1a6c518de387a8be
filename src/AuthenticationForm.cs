/*
 * Runs an interactive OAuth authorization-code sign-in in an embedded browser against the Live
 * login address. On load the form opens the authorize page for the client ID set by the caller.
 * When the browser reaches the desktop redirect page, the code is read from its query string,
 * exchanged for tokens through SkyDriveAPI.MakeRequest, and the form closes. SkyDriveClientID must
 * be set before the form is shown, and AccessToken and RefreshToken are read after it closes; both
 * stay null when no code arrives or the exchange throws.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace CyviRel.SharedLocations
{
	public class AuthenticationForm : Form
	{
		private IContainer components;

		private WebBrowser webBrowser;

		private string uriTemplate = SkyDriveAPI.LoginUrl + "/oauth20_authorize.srf?client_id={0}&redirect_uri=" + SkyDriveAPI.LoginUrl + "/oauth20_desktop.srf&response_type=code&scope=wl.skydrive_update,wl.offline_access";

		public string RefreshToken
		{
			get;
			private set;
		}

		public string AccessToken
		{
			get;
			private set;
		}

		public string SkyDriveClientID
		{
			get;
			set;
		}

		public AuthenticationForm()
		{
			this.InitializeComponent();
			this.AccessToken = null;
			this.RefreshToken = null;
		}

		private void webBrowser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
		{
			// Every other page is ignored, so the user can move through the sign-in steps freely.
			// Reaching the redirect page always closes the dialog, and an error there is only
			// shown to the user, not rethrown.
			if (e.Url.AbsoluteUri.StartsWith(SkyDriveAPI.LoginUrl + "/oauth20_desktop.srf"))
			{
				try
				{
					this.AuthenticationCompleted(e.Url);
				}
				catch (Exception exception)
				{
					MessageBox.Show(exception.Message, "M-Files");
				}
				finally
				{
					base.Close();
				}
			}
		}

		private void AuthenticationCompleted(Uri finalUri)
		{
			string authCode = "";

			var match = System.Text.RegularExpressions.Regex.Match(
				finalUri.Query,
				@"[\?\&]code=([^\&\#]+)",
				System.Text.RegularExpressions.RegexOptions.CultureInvariant |
				System.Text.RegularExpressions.RegexOptions.IgnoreCase);

			// The pattern takes the value after code= up to the next & or #, so a query of
			// ?code=abc&state=1 yields abc.
			if (match.Success)
			{
				authCode = match.Groups[1].Value;
			}

			// With no code, the method returns and both tokens stay null;
			// SkyDriveAPI.AuthenticateUser then hands back a null access token.
			if (string.IsNullOrEmpty(authCode))
			{
				return;
			}

			var request = string.Format(
				SkyDriveAPI.LoginUrl + "/oauth20_token.srf?client_id={0}&redirect_uri=" + SkyDriveAPI.LoginUrl + "/oauth20_desktop.srf&code={1}&grant_type=authorization_code",
				Uri.EscapeDataString(this.SkyDriveClientID),
				authCode);

			SkyDriveAuthCodeResponse response = null;
			SkyDriveAPI.MakeRequest("GET", null, request, null, out response);
			this.AccessToken = response.access_token;
			this.RefreshToken = response.refresh_token;
		}

		private void AuthenticationForm_Load(object sender, EventArgs e)
		{
			var uri = string.Format(this.uriTemplate, this.SkyDriveClientID);
			webBrowser.Navigate(uri);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.webBrowser = new System.Windows.Forms.WebBrowser();
			this.SuspendLayout();
			//
			// webBrowser
			// 
			this.webBrowser.AllowWebBrowserDrop = false;
			this.webBrowser.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
						| AnchorStyles.Left)
						| AnchorStyles.Right)));
			this.webBrowser.IsWebBrowserContextMenuEnabled = false;
			this.webBrowser.Location = new System.Drawing.Point(0, 0);
			this.webBrowser.MinimumSize = new System.Drawing.Size(20, 20);
			this.webBrowser.Name = "webBrowser";
			this.webBrowser.Size = new System.Drawing.Size(535, 503);
			this.webBrowser.TabIndex = 0;
			this.webBrowser.WebBrowserShortcutsEnabled = false;
			this.webBrowser.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.webBrowser_Navigated);
			//
			// AuthenticationForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(537, 505);
			this.Controls.Add(this.webBrowser);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AuthenticationForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.Text = "M-Files";
			this.Load += new System.EventHandler(this.AuthenticationForm_Load);
			this.ResumeLayout(false);

		}

		#region Private classes
		private class SkyDriveAuthCodeResponse
		{
			public string access_token { get; set; }
			public string refresh_token { get; set; }
		}
		#endregion
	}
}
