namespace Demo.Classes
{
	using System;
	using System.Net.Mail;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;

	/// <summary>
	///   The error page is used with IIS custom errors or IIS URL Rewrite to display a user friendly message and technical information about the problem that occured.
	/// </summary>
	public abstract class BaseErrorPage : Page
	{
		#region Fields

		private int _httpStatusCode;

		#endregion Fields

		protected Literal BrokenUrl;
		protected Literal CrashReportBody;
		protected Literal CrashReportTitle;
		protected Panel ErrorReportPanel;
		protected NextStepsLinkList NextSteps;
		protected HiddenField ReportBody;
		protected HiddenField ReportTitle;
		protected HiddenField StatusCode;
		protected LinkButton SubmitQuickErrorReportButton;

		#region Methods

		/// <summary>
		/// Hooks the click handler in OnInit so it is attached before postback events are raised.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			//We are keeping ViewState MAC (Message Authentication Check) enabled for this "error" page, so a postback with altered
			//view state fails with validation of viewstate failed error instead of being accepted.
			EnableViewStateMac = true;

			SubmitQuickErrorReportButton.Click += SubmitQuickErrorReportButtonOnClick;
		}

		/// <summary>
		///   Handle requests from the browser.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// The StatusCode field must hold an integer, or int.Parse throws. On postback the
			// value comes back from the form.
			_httpStatusCode = int.Parse(StatusCode.Value);

			Response.StatusCode = _httpStatusCode;

			// The first render returns the error status. A postback, which only the quick report
			// causes, returns 200.
			if (!IsPostBack)
			{
				// Posts back to the URL the error was served at, not to this page's own path.
				Form.Action = Request.Url.PathAndQuery;

				if (_httpStatusCode == 404)
				{
					CrashReportTitle.Text = "Page Not Found";
					CrashReportBody.Text = string.Empty;
					ReportTitle.Value = "Page Not Found";
					ReportBody.Value = string.Empty;
				}
				else
				{
					ReportTitle.Value = "Unhandled Exception";
					ReportBody.Value = string.Empty;

					// Same key as the module, including the session id, so the report survives
					// ClearError.
					var report = HttpContext.Current.Cache[ApplicationErrorModule.Settings.Names.CrashReportKey] as CrashReport;

					// If report variable is not preserved in cache then create a new one from the server error.
					if (report == null)
					{
						var ex = HttpContext.Current.Server.GetLastError() ?? new HttpUnhandledException("Server Error");

						report = new CrashReport(ex);
					}

					// Only the title is encoded. Body is HTML built by CrashReport and is inserted
					// as-is.
					CrashReportTitle.Text = Server.HtmlEncode(report.Title);
					CrashReportBody.Text = report.Body;
					ReportTitle.Value = report.Title;
					ReportBody.Value = report.Body;
					NextSteps.EnableTechnicalInformation = true;
				}

				BrokenUrl.Text = Server.HtmlEncode(GetBrokenUrl());
			}
			else
			{
				Response.StatusCode = 200;
			}
		}

		#endregion Methods

		#region Event handlers

		private void SubmitQuickErrorReportButtonOnClick(object sender, EventArgs eventArgs)
		{
			// BrokenUrl.Text is HTML-encoded, so the emailed URL is the encoded text.
			SendQuickErrorReport(BrokenUrl.Text, GetUserName(), Request.Browser, ReportTitle.Value, ReportBody.Value);
			RegisterThankYouScript();
			ErrorReportPanel.Visible = false;

			Response.StatusCode = 200;
		}

		#endregion Event handlers

		#region Methods

		private string GetBrokenUrl()
		{
			if (Request.QueryString["aspxerrorpath"] != null)
			{
				// This request was initiated using ASP.NET Web Forms Error Handler (aspxerrorpath query-string parameter).
				return Server.UrlDecode(Request.QueryString["aspxerrorpath"]);
			}

			var query = Server.UrlDecode(Request.QueryString.ToString());

			if (!string.IsNullOrEmpty(query))
			{
				var match = Regex.Match(query, @"^(404|500);(.+):80(.+)$");

				// This request was initiated using IIS URL Rewrite "Execute URL" action (404;http://localhost:80/path?query).
				if (match.Success)
				{
					return match.Groups[3].Value;
				}
			}

			return Request.RawUrl;
		}

		/// <summary>
		///   Gets the username of the current user in the web context or "Anonymous" if no one is logged in.
		/// </summary>
		private string GetUserName()
		{
			var user = "Anonymous";

			if (Request.IsAuthenticated && User != null)
			{
				user = User.Identity.Name;
			}

			return user;
		}

		private void RegisterThankYouScript()
		{
			var sb = new StringBuilder();

			sb.Append("<script language='javascript'>");
			sb.AppendFormat("alert('Thanks for reporting this {0}.');<", _httpStatusCode == 404 ? "missing page" : "exception notice");
			sb.Append("/script>");

			// The key check stops a second registration in one request from adding a duplicate
			// alert.
			if (!ClientScript.IsStartupScriptRegistered("JSScript"))
			{
				ClientScript.RegisterStartupScript(GetType(), "JSScript", sb.ToString());
			}
		}

		private static void SendQuickErrorReport(string url, string user, HttpBrowserCapabilities browser, string title, string body)
		{
			var message = new MailMessage();

			// Uses the same recipient setting as crash emails, including its default. No From is
			// set, so SmtpClient takes the sender from the mail settings.
			message.To.Add(ApplicationErrorModule.Settings.CrashReportEmailAddress);
			message.Subject = "Quick Error Report: " + title;

			var sb = new StringBuilder();
			sb.Append("<style>");
			sb.Append("*, body, p, table { font-family: calibri; font-size: 11pt; }");
			sb.Append("table { border-collapse: collapse; }");
			sb.Append("table tr th { text-align: left; padding-top: 10px; padding-bottom: 10px; }");
			sb.Append("table tr td { border: 1px solid #cccccc; vertical-align: top; padding: 5px; }");
			sb.Append("table tr td.label { font-weight: bold; color: rgb(38, 95, 159); }");
			sb.Append("</style>");

			if (url != null)
			{
				sb.AppendFormat("Url: {0}<br />", url);
			}

			if (browser != null)
			{
				sb.AppendFormat("Browser: {0} {1} {2}<br />", browser.Platform, browser.Browser, browser.Version);
			}

			if (user != null)
			{
				sb.AppendFormat("User: {0}<br />", user);
			}

			sb.Append("<br />");
			sb.Append(body);

			message.Body = sb.ToString();
			message.IsBodyHtml = true;

			var client = new SmtpClient();
			client.Send(message);
		}

		#endregion Methods
	}
}
