<%@ Page Language="C#" %>
<%@ Import Namespace="ForceField" %>
<script runat="server">
	FFPrincipal user;
	string roles = "";

	void Page_Load(object sender, EventArgs e)
	{
		FFManager manager = FFManager.Get();
		user = manager.User;
		if (Request.QueryString["logout"] != null && user.Identity.IsAuthenticated)
		{
			manager.Logout();
			Response.Redirect("default.aspx", false);
			return;
		}
		if (!user.CheckRights(manager.GetAction("read"), manager.RootObject))
		{
			// FFAuthenticationModule turns this into the login redirect, or 404 for a signed-in user
			Response.StatusCode = 401;
			return;
		}
		foreach (FFRole role in user.GetRoles())
			roles += role.Name + " ";
	}
</script>
<html>
<body>
<% if (Response.StatusCode == 200) { %>
	<p>Signed in as <b class="login"><%= Server.HtmlEncode(user.Identity.Name) %></b>, roles: <%= Server.HtmlEncode(roles) %></p>
	<p><a href="default.aspx?logout=1">Sign out</a></p>
<% } %>
</body>
</html>
