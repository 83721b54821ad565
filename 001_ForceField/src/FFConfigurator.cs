/*
 * Builds the authentication settings from the attributes of its configuration section, filling a
 * default for most attributes left out. FFConfig only stores the resulting values.
 */
using System;
using System.Configuration;
using System.Xml;

namespace ForceField {

	public class FFConfigurator:IConfigurationSectionHandler {
		public object Create(object parent,object configContext,XmlNode section) {			
			FFConfig cfg=new FFConfig();
			
			cfg.Cookie=((XmlElement)section).GetAttribute("cookie");
			// GetAttribute returns an empty string for a missing attribute, which is why each
			// default is chosen by checking Length.
			if(cfg.Cookie.Length==0) cfg.Cookie=".FF_ticket";
			cfg.CookieScope=((XmlElement)section).GetAttribute("cookieScope");
			// A null scope leaves cookie domains unset, so cookies stay bound to the request host.
			if(cfg.CookieScope.Length==0) cfg.CookieScope=null;

			cfg.SecretKey=((XmlElement)section).GetAttribute("secretKey");
			if(cfg.SecretKey.Length==0) {
				// no key set: a random one for this process, so its tickets end when it stops
				byte[] key=new byte[48];
				// 48 random bytes become a 64-character base64 secret, which is later hashed into
				// the keys.
				new System.Security.Cryptography.RNGCryptoServiceProvider().GetBytes(key);
				cfg.SecretKey=System.Convert.ToBase64String(key);
			}
			
			string root=((XmlElement)section).GetAttribute("schemaRoot");
			if(root.Length>0) cfg.Root=System.Convert.ToInt32(root); else cfg.Root=1;

			cfg.Connection=((XmlElement)section).GetAttribute("connection");

			string timeout=((XmlElement)section).GetAttribute("timeout");
			// Timeout is in minutes. Text that is not a number, or one above 32767, makes ToInt16
			// throw while the section is read.
			if(timeout.Length>0) cfg.Timeout=System.Convert.ToInt16(timeout); else cfg.Timeout=15;			

			cfg.LoginUrl=((XmlElement)section).GetAttribute("loginUrl");						
			cfg.RedirectCookie=((XmlElement)section).GetAttribute("redirectCookie");			
			if(cfg.RedirectCookie.Length==0) cfg.RedirectCookie="redirect";			
			return cfg;
		}
	}

	public class FFConfig {
		private int root;
		private string cookie;
		private string cookieScope;
		private string secretKey;
		private string connection;
		private short timeout;
		private string loginUrl;
		private string redirectCookie;
		
		public int Root {
			get {return root;}
			set {root=value;}
		}
		public string Cookie {
			get {return cookie;}
			set {cookie=value;}
		}
		public string CookieScope {
			get {return cookieScope;}
			set {cookieScope=value;}
		}
		public string SecretKey {
			get {return secretKey;}
			set {secretKey=value;}
		}
		public string Connection {
			get {return connection;}
			set {connection=value;}
		}
		public short Timeout {
			get {return timeout;}
			set {timeout=value;}
		}
		public string LoginUrl {
			get {return loginUrl;}
			set {loginUrl=value;}
		}
		public string RedirectCookie {
			get {return redirectCookie;}
			set {redirectCookie=value;}
		}
	}
}
