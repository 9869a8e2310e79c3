/*
 * Hooks the application's Error and BeginRequest events and, when enabled by configuration, turns
 * unhandled exceptions into crash reports. A session-expired exception is cleared and answered
 * with a redirect to the login page. Any other exception is first passed to
 * UnhandledExceptionOccurred subscribers, then built into a CrashReport. The report is cached for
 * the error page, saved as an HTML file and emailed. Unless Web.config sets httpErrors
 * existingResponse to "Replace", the error is then cleared. The response becomes either a server
 * transfer to a configured URL or the report body written as a 500. All settings are read from
 * appSettings on every access through the nested Settings class.
 */
namespace Demo.Classes
{
	using System;
	using System.Net.Mail;
	using System.Text.RegularExpressions;
	using System.Web;
	using System.Web.Hosting;
	using System.Web.Security;
	using System.Xml.Linq;

	public class ApplicationErrorModule : IHttpModule
	{
		#region Events

		/// <summary>
		/// Raised before the module's own reporting, with the exception taken from
		/// Server.GetLastError.
		/// </summary>
		public event UnhandledExceptionOccurredDelegate UnhandledExceptionOccurred;

		#endregion Events

		#region Constants

		private const string DefaultProgrammerEmailAddress = "developer@mail.example";
		private const string DefaultSenderEmailAddressPrefix = "crash.reports@";
		/// <summary>
		/// Matches request paths ending in /Error.aspx, /Error404.aspx or /Error500.aspx.
		/// </summary>
		private const string ErrorPagePattern = @"/Error(404|500)?\.aspx$";
		private const string ModuleName = "ApplicationErrorModule";

		#endregion Constants

		#region Properties

		/// <summary>
		/// Loads Web.config from disk on every read. Returns true only when
		/// system.webServer/httpErrors has existingResponse exactly equal to "Replace". Any missing
		/// element or attribute yields false.
		/// </summary>
		private static bool ReplaceResponse
		{
			get
			{
				// This reads the Web.config file from the file system.
				var document = XDocument.Load(HostingEnvironment.ApplicationPhysicalPath + "Web.config");

				if (document.Root != null)
				{
					var section = document.Root.Element("system.webServer");

					if (section != null)
					{
						var element = section.Element("httpErrors");

						if (element != null)
						{
							var attribute = element.Attribute("existingResponse");
							var value = attribute == null ? null : attribute.Value;

							return value == "Replace";
						}
					}
				}

				return false;
			}
		}

		#endregion Properties

		#region Methods

		public void Init(HttpApplication context)
		{
			context.Error += Application_Error;
			context.BeginRequest += Application_BeginRequest;
		}

		public void Dispose()
		{
		}

		private void Application_BeginRequest(object sender, EventArgs e)
		{
			// Puts this module instance into the per-request Items collection under ModuleName,
			// making it reachable from code running in the same request.
			HttpContext.Current.Items[ModuleName] = this;
		}

		private void Application_Error(object sender, EventArgs e)
		{
			// Enabled defaults to false when the setting is absent, so the module does nothing
			// unless configured.
			if (!Settings.Enabled)
			{
				return;
			}

			var exception = HttpContext.Current.Server.GetLastError();

			// Compares only the simple type name, so any exception class with this name matches
			// whatever its namespace.
			if (exception.GetType().Name == "AspNetSessionExpiredException")
			{
				HttpContext.Current.Server.ClearError();
				HttpContext.Current.Response.Redirect(FormsAuthentication.LoginUrl);
			}
			else
			{
				if (UnhandledExceptionOccurred != null)
				{
					UnhandledExceptionOccurred(exception);
				}

				ExceptionOccurred(exception);
			}
		}

		private static void ExceptionOccurred(Exception ex)
		{
			var request = HttpContext.Current.Request;

			if (Regex.IsMatch(request.Url.AbsolutePath, ErrorPagePattern))
			{
				// Normally the IIS 7 Custom Errors module calls our error pages without redirecting the browser. However, IIS 7 Response Redirection can also be used to call our error pages. In that case, do not process the exception and let IIS 7 handle redirecting as configured.
				return;
			}

			var response = HttpContext.Current.Response;

			// Build report.
			var report = new CrashReport(ex);

			// Report is stored in cache so error page can retrieve it after exception is cleared.
			if (HttpContext.Current.Cache != null)
			{
				// The key carries the session ID when a session exists. The application-wide cache
				// therefore keeps one report per session. The error page reads it back with the
				// same key.
				HttpContext.Current.Cache[Settings.Names.CrashReportKey] = report;
			}

			// Save report.
			var attachment = SaveCrashReport(report, request, null);

			// Send email with report attached.
			try
			{
				SendEmail(report, attachment);
			}
			catch (Exception emailException)
			{
				// A failure while emailing is saved as its own report with a ".SendEmail"
				// file-name suffix and is not rethrown, so the original handling continues.
				SaveCrashReport(new CrashReport(emailException), request, "SendEmail");
			}

			// If Replace Response is disabled, then avoid redirecting to the error pages configured using IIS custom errors.
			if (!ReplaceResponse)
			{
				// Clearing the error stops ASP.NET from rendering its own error page. The cached
				// report remains available to the transferred page.
				HttpContext.Current.Server.ClearError();

				if (!string.IsNullOrEmpty(Settings.CrashReportUrl))
				{
					HttpContext.Current.Server.Transfer(Settings.CrashReportUrl);
				}
				else
				{
					try
					{
						// Any exception raised while rewriting or ending the response is swallowed
						// by the empty catch below.
						response.Clear();
						response.StatusCode = 500;
						response.StatusDescription = "Server Error";
						// Keeps IIS from substituting its own custom error page for this 500 body.
						response.TrySkipIisCustomErrors = true;
						response.Write(report.Body);
						response.End();
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Builds "{CrashReportPath}/{host}/yyyy.MM.dd.HH.mm.ss.fff[.action].html" from the current
		/// UTC time. For example, action "SendEmail" adds ".SendEmail" before ".html". Returns null
		/// when no report path is configured, which disables saving.
		/// </summary>
		private static string CreateFilePath(string host, string action)
		{
			if (string.IsNullOrEmpty(Settings.CrashReportPath))
			{
				return null;
			}

			return string.Format(
				@"{0}/{1}/{2:yyyy.MM.dd.HH.mm.ss.fff}{3}.html",
				Settings.CrashReportPath,
				host,
				DateTime.UtcNow,
				string.IsNullOrEmpty(action) ? string.Empty : "." + action);
		}

		/// <summary>
		/// Returns the written file path, or null when saving is not configured. SendEmail uses
		/// that value to decide whether to attach a file.
		/// </summary>
		private static string SaveCrashReport(CrashReport report, HttpRequest request, string action)
		{
			// Calculate the file path.
			var filePath = CreateFilePath(request.Url.Host, action);

			if (string.IsNullOrEmpty(filePath))
			{
				return null;
			}

			// Create the directory if one was specified and it doesn't exist.
			var folderPath = System.IO.Path.GetDirectoryName(filePath);

			if (folderPath != null && !System.IO.Directory.Exists(folderPath))
			{
				System.IO.Directory.CreateDirectory(folderPath);
			}

			// Write the file.
			System.IO.File.WriteAllText(filePath, report.Body);

			return filePath;
		}

		private static string CreateSenderEmailAddress()
		{
			// From: www.application.web
			// To: crash.reports@application.web
			var host = HttpContext.Current.Request.Url.Host;
			var last = host.LastIndexOf('.');
			// The last <= 0 guard avoids calling LastIndexOf with a start index of -1 when the
			// only dot is the first character.
			var dot = last <= 0 ? -1 : host.LastIndexOf('.', last - 1);
			var address = dot < 0 ? host : host.Substring(dot + 1);

			return DefaultSenderEmailAddressPrefix + address;
		}

		/// <summary>
		/// Needs CrashReportEmail.Enabled to be true (false when unset) and a non-empty recipient.
		/// SmtpClient is created without arguments, so host and delivery settings come from the
		/// system.net mailSettings configuration.
		/// </summary>
		public static void SendEmail(CrashReport report, string attachment)
		{
			if (!Settings.CrashReportEmailEnabled)
			{
				return;
			}

			// If there's no specified email address, then do not send email.
			if (string.IsNullOrEmpty(Settings.CrashReportEmailAddress))
			{
				return;
			}

			// Create the message.
			var message = new MailMessage
			{
				Sender = new MailAddress(CreateSenderEmailAddress())
			};

			message.To.Add(Settings.CrashReportEmailAddress);
			message.Subject = report.Title;
			message.Body = report.Body;
			message.IsBodyHtml = true;

			if (attachment != null)
			{
				message.Attachments.Add(new Attachment(attachment));
			}

			// Send message.
			var client = new SmtpClient();
			client.Send(message);
			// Disposing the attachments releases the handle on the saved report file after
			// sending.
			message.Attachments.Dispose();
		}

		#endregion Methods

		#region Nested type: Settings

		/// <summary>
		/// Every property goes back to appSettings on each access, so configuration changes are
		/// seen without caching.
		/// </summary>
		public class Settings
		{
			#region Settings

			public static string CrashReportPath
			{
				get
				{
					return AppSettingsHelper.GetValue(Names.CrashReportPath, false);
				}
			}

			public static string CrashReportEmailAddress
			{
				get
				{
					// Falls back to DefaultProgrammerEmailAddress when the key is missing or
					// empty.
					return AppSettingsHelper.GetValue(Names.CrashReportEmailAddress, false, DefaultProgrammerEmailAddress);
				}
			}

			public static bool CrashReportEmailEnabled
			{
				get
				{
					return AppSettingsHelper.GetValueAsBoolean(Names.CrashReportEmailEnabled, false);
				}
			}

			public static bool CrashReportEnabled
			{
				get
				{
					return AppSettingsHelper.GetValueAsBoolean(Names.CrashReportEmailEnabled, false);
				}
			}

			public static string CrashReportUrl
			{
				get
				{
					return AppSettingsHelper.GetValue(Names.CrashReportUrl, false);
				}
			}

			public static bool Enabled
			{
				get
				{
					return AppSettingsHelper.GetValueAsBoolean(Names.Enabled, false);
				}
			}

			#endregion Settings

			#region Nested type: Names

			public static class Names
			{
				/// <summary>
				/// Recomputed on each access. With session state it becomes
				/// "Demo.ApplicationErrorModule.CrashReport." plus the session ID. Without session
				/// state all requests share the bare key. Writer and reader must therefore see the
				/// same session availability.
				/// </summary>
				public static string CrashReportKey
				{
					get
					{
						var name = "Demo.ApplicationErrorModule.CrashReport";

						if (HttpContext.Current.Session != null)
						{
							name += "." + HttpContext.Current.Session.SessionID;
						}

						return name;
					}
				}

				/// <summary>
				/// These are the appSettings key names the Settings properties read.
				/// </summary>
				public static string Enabled = "Demo.ApplicationErrorModule.Enabled";
				public static string CrashReportEmailAddress = "Demo.ApplicationErrorModule.CrashReportEmail.Address";
				public static string CrashReportEmailEnabled = "Demo.ApplicationErrorModule.CrashReportEmail.Enabled";
				public static string CrashReportPath = "Demo.ApplicationErrorModule.CrashReportPath";
				public static string CrashReportUrl = "Demo.ApplicationErrorModule.CrashReportUrl";
			}

			#endregion Nested type: Names
		}

		#endregion Nested type: Settings

		public delegate void UnhandledExceptionOccurredDelegate(Exception ex);
	}
}
