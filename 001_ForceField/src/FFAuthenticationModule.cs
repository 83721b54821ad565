/*
 * Identifies the user of each request from an encrypted, signed cookie ticket. Init hooks two
 * request events, configures the manager and derives separate cipher and MAC keys from the
 * configured secret. On authentication the cookie is verified, decrypted and checked for expiry,
 * and the person found becomes the manager's current user (null when any check fails). Before
 * headers go out, 401 responses are rewritten, and the cookie is renewed for a signed-in user or
 * expired otherwise. The cookie holds base64 of the IV, the ciphertext and a 32-byte HMAC-SHA256
 * tag.
 */
using System;
using System.IO;
using System.Web;
using System.Security.Cryptography;
using System.Security.Principal;

namespace ForceField {

	public partial class FFAuthenticationModule:IHttpModule {

		private HttpApplication app;
		private FFManager core;
		private SymmetricAlgorithm cipher=new RijndaelManaged();
		private byte[] macKey;
		private const int MacLength=32;

		public FFAuthenticationModule() {
		}
		protected partial struct Ticket {
			int personId;
			System.DateTime expirationDate;			

			static public Ticket Null;

			public Ticket(int personId,System.DateTime expireAt) {
				this.personId=personId;
				this.expirationDate=expireAt;
			}
			public int PersonId {
				get {return personId;}
				set {personId=value;}
			}
			public System.DateTime ExpirationDate {
				get {return expirationDate;}
				set {expirationDate=value;}
			}

			public byte[] GetBytes() {
				// The ticket is 12 bytes: 4 for the person id and 8 for the expiry ticks, in the
				// machine's byte order.
				System.Collections.ArrayList arr=new System.Collections.ArrayList(12);
				arr.AddRange(BitConverter.GetBytes(this.PersonId));
				arr.AddRange(BitConverter.GetBytes(this.ExpirationDate.Ticks));
				return (byte[])arr.ToArray(typeof(byte));
			}
		}


		public void Init(HttpApplication context) {
			app=context;
			app.AuthenticateRequest+=new EventHandler(OnAuthenticate);
			app.PreSendRequestHeaders+=new EventHandler(OnPreSendRequestHeaders);
			core=new FFManager();
			core.Configure();

			// The secret is stretched into a cipher key and a separate MAC key.
			byte[] secret;
			// SHA-512 gives 64 bytes. The first 32 become the 256-bit Rijndael key and the last 32
			// the HMAC key, so the two keys share no bytes.
			using(SHA512 sha=new SHA512Managed()) {
				secret=sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(FFManager.config.SecretKey));
			}
			byte[] key=new byte[32];
			Array.Copy(secret,0,key,0,32);
			macKey=new byte[32];
			Array.Copy(secret,32,macKey,0,32);
			cipher.Key=key;
		}
		protected byte[] ConvertPassword(string pwd) {
			byte[] arr=new byte[8];
			if(pwd.Length<8)
				pwd=pwd.PadRight(8);
			for(int i=0;i<8;i++)
				arr[i]=Convert.ToByte(pwd[i]);
			return arr;
		}
		public void Dispose() {
			app.AuthenticateRequest-=new EventHandler(OnAuthenticate);
			app.PreSendRequestHeaders-=new EventHandler(OnPreSendRequestHeaders);
		}
		protected void OnAuthenticate(object sender,EventArgs e) {
			// Load data for this iteration
			core.Init();			
			core.SetCurrentUser(GetCookiePerson());
		}

		private void setCookieDomain(HttpCookie cookie) {
			if(FFManager.config.CookieScope==null) return;
			// Only DNS host names are widened. For a host a.b.c the split gives a, b and c, and
			// the cookie domain becomes .b.c, shared by every subdomain of b.c.
			if(FFManager.config.CookieScope=="domain"&&app.Request.Url.HostNameType==UriHostNameType.Dns) {
				string host=app.Request.Url.Host;
				string[] l=host.Split('.');
				string domain="";
				if(l.Length>0) domain=l[l.Length-1]+domain;
				if(l.Length>1) domain="."+l[l.Length-2]+"."+domain;
				cookie.Domain=domain;
			}
		}

		protected void OnPreSendRequestHeaders(object sender,EventArgs e) {
			// A signed-in user who is refused gets 404 instead of 401. An anonymous one is
			// redirected to the login page with the requested URL saved in the redirect cookie,
			// unless no login URL is configured.
			if(app.Response.StatusCode==401/*Unauthorized*/) {
				if(app.User.Identity.IsAuthenticated) {
					app.Response.StatusCode=404; //Not Found
				} else
					if(FFManager.config.LoginUrl.Length>0) {
						app.Response.Cookies.Add(new HttpCookie(FFManager.config.RedirectCookie,app.Context.Request.RawUrl));
						app.Response.Redirect(FFManager.config.LoginUrl,false);
					}
			}
			if(app.User.Identity.IsAuthenticated) {
				// refresh our cookie
				Ticket ticket=new Ticket(((FFIdentity)app.User.Identity).Person.Id,DateTime.Now.AddMinutes(FFManager.config.Timeout));
				HttpCookie cookie=new HttpCookie(FFManager.config.Cookie,this.EncriptCookie(ticket));
				setCookieDomain(cookie);
				app.Response.Cookies.Add(cookie);
			} else {
				HttpCookie cookie=new HttpCookie(FFManager.config.Cookie,null);
				cookie.Expires=new DateTime(1990,1,1); // make it expire
				setCookieDomain(cookie);
				app.Response.Cookies.Set(cookie);
			}
		}

		protected FFPerson GetCookiePerson() {
			HttpCookie cookie=app.Request.Cookies[FFManager.config.Cookie];
			if(cookie==null) return null;
			if(cookie.Value.Length==0) return null;

			// get cookie and check it
			Ticket ticket=DecriptCookie(cookie.Value);
			if(!ticket.Equals(Ticket.Null)) {
				if(ticket.ExpirationDate<DateTime.Now) {
					app.Context.Trace.Write("ForceField","Ticket expired at "+ticket.ExpirationDate.ToString());
					return null;
				}
				// Any exception from the lookup leaves the request anonymous instead of failing
				// it.
				try {
					return core.GetPerson(ticket.PersonId);
				} catch(Exception) {
					return null;
				}
			} else {
				app.Context.Trace.Write("ForceField","Ticket is absent or incorrect");
				return null;
			}
		}

		protected Ticket DecriptCookie(string cookie) {
			byte[] data;
			try {
				data=Convert.FromBase64String(cookie);
			} catch(FormatException) {
				return Ticket.Null;
			}
			int ivLength=cipher.BlockSize/8;
			// With the default 128-bit Rijndael block the IV is 16 bytes, so data shorter than 48
			// bytes cannot hold an IV and a tag.
			if(data.Length<ivLength+MacLength) return Ticket.Null;
			byte[] tag;
			using(HMACSHA256 hmac=new HMACSHA256(macKey)) {
				tag=hmac.ComputeHash(data,0,data.Length-MacLength);
			}
			int diff=0;
			// All 32 tag bytes are compared without stopping at the first difference, and
			// decryption starts only after the tag matches.
			for(int k=0;k<MacLength;k++) diff|=tag[k]^data[data.Length-MacLength+k];
			if(diff!=0) return Ticket.Null;
			byte[] iv=new byte[ivLength];
			Array.Copy(data,0,iv,0,ivLength);
			MemoryStream buffer=new MemoryStream(data,ivLength,data.Length-ivLength-MacLength);
			CryptoStream s=new CryptoStream(buffer,cipher.CreateDecryptor(cipher.Key,iv),CryptoStreamMode.Read);
			byte[] res=new byte[8];
			try {
				// The plaintext is read in 8-byte chunks until the stream ends. Bad padding raises
				// CryptographicException, which yields Ticket.Null.
				if(s.Read(res,0,8)==8) {
					System.Collections.ArrayList arr=new System.Collections.ArrayList(res);									
					byte[] buf=new byte[8];
					int i;
					while((i=s.Read(buf,0,8))!=0) {
						if(i<8) {
							for(int j=0;j<i;j++) arr.Add(buf[j]);
						} else {
							arr.AddRange(buf);
						}
					}					
					res=(byte[])arr.ToArray(typeof(byte));
				}
			} catch(CryptographicException) {
				return Ticket.Null;
			}
			s.Close();
			return new Ticket(res);
		}
		protected string EncriptCookie(Ticket ticket) {
			cipher.GenerateIV();
			byte[] iv=cipher.IV;
			// Output is the IV, then the ciphertext, then the tag over both. A 12-byte ticket pads
			// to one 16-byte block, giving 16+16+32=64 bytes and an 88-character base64 string.
			MemoryStream buffer=new MemoryStream(64);
			buffer.Write(iv,0,iv.Length);
			CryptoStream s=new CryptoStream(buffer,cipher.CreateEncryptor(cipher.Key,iv),CryptoStreamMode.Write);			
			byte[] b=ticket.GetBytes();
			s.Write(b,0,b.Length);						
			s.Close();
			byte[] data=buffer.ToArray();
			byte[] tag;
			using(HMACSHA256 hmac=new HMACSHA256(macKey)) {
				tag=hmac.ComputeHash(data);
			}
			byte[] signed=new byte[data.Length+tag.Length];
			Array.Copy(data,0,signed,0,data.Length);
			Array.Copy(tag,0,signed,data.Length,tag.Length);
			return Convert.ToBase64String(signed);
		}
	}
}
