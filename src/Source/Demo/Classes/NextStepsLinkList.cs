/*
 * Renders a bulleted list of recovery links after the control's child content. The help-request
 * and sitemap links appear only when "Application.HelpUrl" and "Application.SitemapUrl" are set.
 * The home and login links are always present. A "View technical information" toggle is added when
 * EnableTechnicalInformation is true; the error page sets this for non-404 errors.
 */
namespace Demo.Classes
{
	using System.Text;
	using System.Web.Security;
	using System.Web.UI;

	public class NextStepsLinkList : Control
	{
		private bool m_enableTechnicalInformation;

		#region Properties

		public bool EnableTechnicalInformation
		{
			get
			{
				return m_enableTechnicalInformation;
			}

			set
			{
				m_enableTechnicalInformation = value;
			}
		}

		#endregion Properties

		#region Methods

		protected override void Render(HtmlTextWriter writer)
		{
			base.Render(writer);

			var sb = new StringBuilder();

			sb.Append("<ul>");

			var helpUrl = AppSettingsHelper.GetValue("Application.HelpUrl", false);

			if (!string.IsNullOrEmpty(helpUrl))
			{
				AppendLink(sb, "Submit a help request", helpUrl);
			}

			AppendLink(sb, "Go to the home page", "/");

			var sitemapUrl = AppSettingsHelper.GetValue("Application.SitemapUrl", false);

			if (!string.IsNullOrEmpty(sitemapUrl))
			{
				AppendLink(sb, "Go to the sitemap page", sitemapUrl);
			}

			AppendLink(sb, "Go to the login page", FormsAuthentication.LoginUrl);

			if (EnableTechnicalInformation)
			{
				// The link calls a client-side ToggleTechnicalInformationDisplay function that the
				// hosting page must define. "return false" keeps the browser from following "#".
				sb.Append("<li><a href=\"#\" onclick=\"ToggleTechnicalInformationDisplay();return false;\">View technical information</a></li>");
			}

			sb.Append("</ul>");

			writer.Write(sb.ToString());
		}

		/// <summary>
		/// Skips entries with empty link text. The URL is written into href as given.
		/// </summary>
		private void AppendLink(StringBuilder sb, string text, string url)
		{
			if (string.IsNullOrEmpty(text))
			{
				return;
			}

			sb.AppendFormat("<li><a href=\"{0}\">{1}</a></li>", url, text);
		}

		#endregion Methods
	}
}
