/*
 * Builds an HTML crash report from an exception and the current HttpContext, which must be
 * available because the constructor uses it immediately. The body holds a heading, then a table
 * with time, host, request URL, referrer, user, authentication, IP and browser. After those come
 * one section per exception in the inner-exception chain and four request collections. Selected
 * collection keys are dropped or masked. FormatException also sets Title as it walks the chain, so
 * Title ends up as the innermost exception's message. Body and Title are what the error module and
 * the error page consume.
 */
namespace Demo.Classes
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.Text;
	using System.Web;
	using System.Web.Security;

	public class CrashReport
	{
		public string Body { get; set; }
		public Exception Exception { get; set; }
		public string Title { get; set; }

		public CrashReport(Exception ex, string comment = null)
		{
			Exception = ex;

			var context = HttpContext.Current;
			var sb = new StringBuilder();
			sb.Append("<div id='crash-report'>");
			sb.AppendFormat("<h2>{0}: {1}</h2>", ex.GetType().Name, context.Server.HtmlEncode(ex.Message));

			if (comment != null)
			{
				sb.AppendFormat("<p>{0}</p>", comment);
			}

			sb.Append("<table class='style-one'>");
			// Prints local time with the local zone's standard name, even during daylight time,
			// followed by the same moment in UTC.
			sb.AppendFormat("<tr><td class='label'>Time</td><td>{0:dddd - MMM d, yyyy h:mm tt} {1} ({2:h:mm tt} UTC)</td></tr>", DateTime.Now, TimeZone.CurrentTimeZone.StandardName, DateTime.UtcNow);
			sb.AppendFormat("<tr><td class='label'>Host</td><td>{0}</td></tr>", context.Request.Url.Host);
			sb.AppendFormat("<tr><td class='label'>Request</td><td>{0}</td></tr>", context.Server.HtmlEncode(context.Request.Url.ToString()));

			if (context.Request.UrlReferrer != null)
			{
				sb.AppendFormat("<tr><td class='label'>Referrer</td><td>{0}</td></tr>", context.Server.HtmlEncode(context.Request.UrlReferrer.ToString()));
			}

			sb.AppendFormat("<tr><td class='label'>User Identity</td><td>{0}</td></tr>", context.Request.IsAuthenticated ? context.User.Identity.Name : "Anonymous");
			sb.AppendFormat("<tr><td class='label'>Authentication</td><td>{0}</td></tr>", context.Request.IsAuthenticated ? context.User.Identity.AuthenticationType : "None");
			sb.AppendFormat("<tr><td class='label'>IP Address</td><td>{0}</td></tr>", context.Request.UserHostAddress);
			sb.AppendFormat("<tr><td class='label'>Browser</td><td>{0} {1} {2}</td></tr>", context.Request.Browser.Platform, context.Request.Browser.Browser, context.Request.Browser.Version);

			sb.Append(FormatException(ex, this, 0));

			if (context.Request != null)
			{
				sb.Append("<tr><th colspan='2'><h3>Request Variables</h3></th></tr>");

				DescribeValues(
					"Query String",
					context.Request.QueryString,
					sb,
					exclude: null,
					mask: null);

				// Form keys containing "Password" in any casing are masked. The null check is
				// needed because a form's AllKeys can include a null key.
				DescribeValues(
					"Form Variables",
					context.Request.Form,
					sb,
					exclude: new[] { "__VIEWSTATE" },
					mask: Array.FindAll(context.Request.Form.AllKeys, key => key != null && key.IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0));

				// Values of these cookies, including the forms authentication and session cookies,
				// are shown as asterisks.
				DescribeValues(
					"Cookies",
					context.Request.Cookies,
					sb,
					exclude: null,
					mask: new[] { "Total_UserPassword", FormsAuthentication.FormsCookieName, "ASP.NET_SessionId" });

				// HTTP_COOKIE, ALL_HTTP and ALL_RAW carry the raw request headers, including the
				// cookie header. They are dropped so cookie values are not shown unmasked through
				// them.
				DescribeValues(
					"Server Variables",
					context.Request.ServerVariables,
					sb,
					exclude: new[] { "HTTP_COOKIE", "ALL_HTTP", "ALL_RAW" },
					mask: new[] { "AUTH_PASSWORD" });
			}

			sb.Append("</table>");
			sb.Append("</div>");

			Body = sb.ToString();
		}

		/// <summary>
		/// Recurses into the inner exception before writing the current one, so the innermost
		/// exception is listed first. Depth drops by one per level and the section number is
		/// |depth| + 1. Example: an outer exception with one inner prints the inner as "Exception
		/// #2" and then the outer as "Exception #1".
		/// </summary>
		private static string FormatException(Exception ex, CrashReport report, int depth)
		{
			// Each level overwrites Title before recursing deeper, so the last write comes from
			// the innermost exception.
			report.Title = ex.Message;

			var sb = new StringBuilder();

			if (ex.InnerException != null)
			{
				sb.Append(FormatException(ex.InnerException, report, depth - 1));
			}

			sb.AppendFormat("<tr><th colspan='2'><h3>Exception #{0}</h3></th></tr>", Math.Abs(depth) + 1);

			if (!string.IsNullOrEmpty(ex.Source))
			{
				sb.AppendFormat("<tr><td class='label'>Source</td><td>{0}</td></tr>", ex.Source);
			}

			sb.AppendFormat("<tr><td class='label'>Message</td><td>{0}</td></tr>", HttpContext.Current.Server.HtmlEncode(FormatExceptionMessage(ex)));
			sb.AppendFormat("<tr><td class='label'>Stack Trace</td><td>{0}</td></tr>", FormatExceptionStackTrace(ex));

			return sb.ToString();
		}

		/// <summary>
		/// An HttpException gives "HTTP Error 404: …", a ViewStateException gives a fixed
		/// explanation, and anything else gives "TypeName: message".
		/// </summary>
		private static string FormatExceptionMessage(Exception ex)
		{
			var httpException = ex as HttpException;

			if (httpException != null)
			{
				return string.Format("HTTP Error {0}: {1}", httpException.GetHttpCode(), httpException.Message);
			}

			var viewStateException = ex as System.Web.UI.ViewStateException;

			if (viewStateException != null)
			{
				return "View State Error: The server was still processing your last action (slow down). This error sometimes occurs when you perform an action in the system and then perform another action before your first action has finished being processed by the server. (Refer to http://support.microsoft.com/kb/555353)";
			}

			return string.Format("{0}: {1}", ex.GetType().Name, ex.Message);
		}

		private static string FormatExceptionStackTrace(Exception ex)
		{
			string stackTrace;

			if (ex.StackTrace != null)
			{
				stackTrace = HttpContext.Current.Server.HtmlEncode(ex.StackTrace).Replace(" at ", "\n<br /> at ").Trim();

				if (stackTrace.StartsWith("<br /> at "))
				{
					stackTrace = stackTrace.Remove(0, 6);
				}

				stackTrace = stackTrace.Replace(" in ", "<br>&nbsp;&nbsp;&nbsp;&nbsp;in ");
			}
			else
			{
				stackTrace = "&nbsp;";
			}

			return stackTrace;
		}

		/// <summary>
		/// Writes one labelled row holding a nested key/value table, or "(empty)" for a null or
		/// empty collection. Exclude and mask lists match keys exactly and case-sensitively. A
		/// masked key with an empty value stays empty. Keys and values are HTML-encoded.
		/// </summary>
		private static void DescribeValues(string name, NameValueCollection collection, StringBuilder sb, IEnumerable<string> exclude, string[] mask)
		{
			sb.AppendFormat("<tr><td class='label' valign='top' style='white-space:nowrap'>{0}</td>", name);

			if (collection != null && collection.Count > 0)
			{
				var excludes = exclude == null ? new List<string>() : new List<string>(exclude);
				var masks = mask == null ? new List<string>() : new List<string>(mask);

				sb.Append("<td><table class='namevaluecollection'><tr><th>Key</th><th>Value</th></tr>");

				foreach (string key in collection.Keys)
				{
					if (excludes.Contains(key))
					{
						continue;
					}

					var value = masks.Contains(key) ? string.IsNullOrEmpty(collection[key]) ? string.Empty : "***********" : collection[key];

					sb.AppendFormat("<tr><td>{0}</td><td>{1}</td></tr>", HttpContext.Current.Server.HtmlEncode(key), HttpContext.Current.Server.HtmlEncode(value));
				}

				sb.Append("</table></td></tr>");
			}
			else
			{
				sb.Append("<td>(empty)</td></tr>");
			}
		}

		private static void DescribeValues(string name, HttpCookieCollection collection, StringBuilder sb, IEnumerable<string> exclude, IEnumerable<string> mask)
		{
			sb.AppendFormat("<tr><td class='label' valign='top' style='white-space:nowrap'>{0}</td>", name);

			if (collection != null && collection.Count > 0)
			{
				var excludes = exclude == null ? new List<string>() : new List<string>(exclude);
				var masks = mask == null ? new List<string>() : new List<string>(mask);

				sb.Append("<td><table class='namevaluecollection'><tr><th>Key</th><th>Value</th></tr>");

				foreach (string key in collection.Keys)
				{
					if (excludes.Contains(key))
					{
						continue;
					}

					// Cookies whose lookup returns null are skipped.
					if (collection[key] == null)
					{
						continue;
					}

					var value = masks.Contains(key) ? string.IsNullOrEmpty(collection[key].Value) ? string.Empty : "***********" : collection[key].Value;

					sb.AppendFormat("<tr><td>{0}</td><td>{1}</td></tr>", HttpContext.Current.Server.HtmlEncode(key), HttpContext.Current.Server.HtmlEncode(value));
				}

				sb.Append("</table></td></tr>");
			}
			else
			{
				sb.Append("<td>(empty)</td></tr>");
			}
		}
	}
}
