<%@ Page Language="C#" %>
<%@ Import Namespace="ForceField" %>
<script runat="server">
	string message = "";

	void Page_Load(object sender, EventArgs e)
	{
		if (Request.HttpMethod != "POST")
			return;
		try
		{
			FFManager.Get().Login(Request.Form["login"], Request.Form["password"]);
			FFConfig config = (FFConfig)System.Configuration.ConfigurationSettings.GetConfig("ForceField");
			HttpCookie back = Request.Cookies[config.RedirectCookie];
			Response.Redirect(back != null && back.Value.Length > 0 ? back.Value : "default.aspx", false);
		}
		catch (FFException ex)
		{
			message = ex.Message;
		}
	}
</script>
<html>
<body>
	<p class="message"><%= Server.HtmlEncode(message) %></p>
	<form method="post" action="login.aspx">
		Login <input name="login" /> Password <input name="password" type="password" />
		<input type="submit" value="Sign in" />
	</form>
</body>
</html>
