<%@ Page Language="C#" %>
<html>
<body>
	<form runat="server">
	</form>
</body>
</html>
