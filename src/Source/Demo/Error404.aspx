<%@ Page Language="C#" Inherits="Demo.Classes.BaseErrorPage" ValidateRequest="false" %>
<%@ Register TagPrefix="demo" Namespace="Demo.Classes" Assembly="Demo" %>
<html>
<head>
	<script type="text/javascript">
		function ToggleTechnicalInformationDisplay() {
			var element = document.getElementById("TechnicalInformation");
			element.style.display = element.style.display == "none" ? "" : "none";
		}
	</script>
</head>
<body>
	<form runat="server">
		<asp:HiddenField ID="StatusCode" runat="server" Value="404" />
		<asp:HiddenField ID="ReportTitle" runat="server" />
		<asp:HiddenField ID="ReportBody" runat="server" />
		<h1><asp:Literal ID="CrashReportTitle" runat="server" /></h1>
		<p>Address: <asp:Literal ID="BrokenUrl" runat="server" /></p>
		<demo:NextStepsLinkList ID="NextSteps" runat="server" />
		<asp:Panel ID="ErrorReportPanel" runat="server">
			<asp:LinkButton ID="SubmitQuickErrorReportButton" runat="server" Text="Send a quick error report" />
		</asp:Panel>
		<div id="TechnicalInformation" style="display: none">
			<asp:Literal ID="CrashReportBody" runat="server" />
		</div>
	</form>
</body>
</html>
