/*
 * Runs end-to-end tests against the live site at Demo.Tests.SiteUrl. Each test sends failing,
 * missing or markup-carrying requests and checks the error page it is redirected to, how the page
 * escapes request text, the crash report files, and the mail files in the Demo.Tests.MailPath
 * folder. Crash produces a 500 from a bad view state. Title extracts the page heading, which
 * reports and mail subjects reuse, and Mails reads every file in the mail folder. The folder
 * checks only work when the site writes to the same machine as the tests.
 */
namespace Demo.Tests
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Net.Http;
	using System.Text.RegularExpressions;
	using System.Threading.Tasks;
	using Demo.Classes;
	using Xunit;

	/// <summary>
	///   Requests to the site that run.sh serves, as Web.config joins ApplicationErrorModule and the error pages.
	/// </summary>
	public class ErrorPageTests
	{
		/// <summary>
		/// HttpClientHandler follows redirects by default, so RequestMessage.RequestUri ends up as
		/// the error page. Cookies the site sets are kept and resent on later requests from the
		/// same test instance, including the postback to the error page.
		/// </summary>
		private readonly HttpClient m_client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
		{
			BaseAddress = new Uri(AppSettingsHelper.GetValue("Demo.Tests.SiteUrl"))
		};

		#region Tests

		[Fact]
		public async Task FailingRequestIsReportedAndShownOnTheErrorPage()
		{
			// Reports for local requests are expected in a subfolder named after the client
			// address. Files already there are recorded so that only the new ones are counted.
			var folder = Path.Combine(ApplicationErrorModule.Settings.CrashReportPath, "127.0.0.1");
			var earlier = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
			// Two failing requests must leave exactly two new report files.
			await Crash();
			var response = await Crash();
			var page = await response.Content.ReadAsStringAsync();
			var title = Title(page);

			Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
			Assert.Equal("/Error500.aspx", response.RequestMessage.RequestUri.AbsolutePath);
			Assert.Contains("FormatException", page);
			Assert.Contains("HTTP Error 500", page);
			Assert.Contains("Address: /Default.aspx", page);
			Assert.Contains("<a href=\"/\">Go to the home page</a>", page);
			Assert.Contains("<a href=\"/login.aspx\">Go to the login page</a>", page);
			Assert.Contains("View technical information", page);
			// The password field appears with its value masked, and the posted value must appear
			// nowhere on the page.
			Assert.Contains("Login1$Password</td><td>***********", page);
			Assert.DoesNotContain("s3cret", page);

			var reports = Directory.GetFiles(folder).Except(earlier).ToList();
			Assert.Equal(2, reports.Count);
			// The page heading must appear in a new report and in a mail subject, which ties page,
			// report and mail to the same error.
			Assert.Contains(reports, file => File.ReadAllText(file).Contains(title));
			Assert.Contains(Mails(), mail => mail.Contains("Subject: " + title));
		}

		[Fact]
		public async Task MissingPageShowsNotFound()
		{
			var response = await m_client.GetAsync("/missing.aspx");
			var page = await response.Content.ReadAsStringAsync();

			Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
			Assert.Equal("/Error404.aspx", response.RequestMessage.RequestUri.AbsolutePath);
			Assert.Equal("Page Not Found", Title(page));
			Assert.Contains("Address: /missing.aspx", page);
			Assert.Contains("<a href=\"/\">Go to the home page</a>", page);
			Assert.Contains("<a href=\"/login.aspx\">Go to the login page</a>", page);
			Assert.DoesNotContain("View technical information", page);

			// Angle brackets in the path must be HTML-encoded on the Address line.
			response = await m_client.GetAsync("/<b>missing.aspx");
			Assert.Contains("Address: /&lt;b&gt;missing.aspx", await response.Content.ReadAsStringAsync());
		}

		[Fact]
		public async Task MarkupInAFailingRequestIsShownAsText()
		{
			var request = new HttpRequestMessage(HttpMethod.Get, "/Default.aspx?q=<b>bold</b>");
			request.Headers.Referrer = new Uri(m_client.BaseAddress, "/Default.aspx?r=<b>bold</b>");
			var response = await m_client.SendAsync(request);
			var page = await response.Content.ReadAsStringAsync();

			Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
			// Title decodes the heading, so this checks the raw query is quoted there. The page
			// source itself may hold only the encoded forms.
			Assert.Contains("q=\"<b>bold</b>\"", Title(page));
			Assert.Contains("Default.aspx?q=&lt;b&gt;bold&lt;/b&gt;", page);
			Assert.Contains("Default.aspx?r=&lt;b&gt;bold&lt;/b&gt;", page);
			Assert.DoesNotContain("<b>bold</b>", page);
			Assert.DoesNotContain("&nbsp;in <", page);
		}

		[Fact]
		public async Task QuickErrorReportIsMailed()
		{
			var response = await Crash();
			var page = await response.Content.ReadAsStringAsync();
			var title = Title(page);
			// Collects each hidden input, such as the view state, by name with its HTML-decoded
			// value, so that the page's own postback can be replayed. ToDictionary throws if two
			// inputs share a name.
			var fields = Regex.Matches(page, "<input type=\"hidden\"[^>]*>").Cast<Match>().ToDictionary(
				input => Regex.Match(input.Value, "name=\"([^\"]*)\"").Groups[1].Value,
				input => WebUtility.HtmlDecode(Regex.Match(input.Value, "value=\"([^\"]*)\"").Groups[1].Value));
			// Naming the button in __EVENTTARGET makes ASP.NET raise that control's postback event
			// without a real click.
			fields["__EVENTTARGET"] = "SubmitQuickErrorReportButton";

			// Posts back to the error-page address reached after the redirect, not to the page
			// that failed.
			response = await m_client.PostAsync(response.RequestMessage.RequestUri, new FormUrlEncodedContent(fields));
			page = await response.Content.ReadAsStringAsync();

			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			Assert.Contains("alert('Thanks for reporting this exception notice.');", page);
			Assert.DoesNotContain("SubmitQuickErrorReportButton", page);

			// Single requires exactly one mail in the folder with this subject.
			var mail = Mails().Single(text => text.Contains("Subject: Quick Error Report: " + title));
			Assert.Contains("Url: /Default.aspx<br />", mail);
			Assert.Contains("Browser: ", mail);
			Assert.Contains("User: Anonymous<br />", mail);
		}

		#endregion Tests

		#region Methods

		/// <summary>
		///   Posts a tampered view state and a password to the home page, which fails, and follows the site to its error page.
		/// </summary>
		private Task<HttpResponseMessage> Crash()
		{
			var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "__VIEWSTATE", "garbage" }, { "Login1$Password", "s3cret" } });

			return m_client.PostAsync("/Default.aspx", form);
		}

		private static string Title(string page)
		{
			// Returns the decoded text between the first <h1> and the last </h1> on a single line,
			// or an empty string when no heading matches.
			return WebUtility.HtmlDecode(Regex.Match(page, "<h1>(.*)</h1>").Groups[1].Value);
		}

		private static IEnumerable<string> Mails()
		{
			// Reads every file in the folder, including mails left by earlier tests, so callers
			// look for a matching mail rather than a count.
			return Directory.GetFiles(AppSettingsHelper.GetValue("Demo.Tests.MailPath")).Select(File.ReadAllText);
		}

		#endregion Methods
	}
}
