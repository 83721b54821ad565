using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using ForceField;
using Xunit;

namespace Tests {

	/// <summary>The example site, started as the README does (example/start.sh).</summary>
	public class Site:IDisposable {
		public Site() {
			Run("--no-build");
		}

		public void Dispose() {
			Run("stop");
		}

		static void Run(string arg) {
			ProcessStartInfo info=new ProcessStartInfo("bash",string.Format("\"{0}/example/start.sh\" {1}",Server.Root,arg));
			info.UseShellExecute=false;
			// Waiting for the script means the constructor returns only after start.sh has
			// finished, and Dispose only after stop has finished.
			Process.Start(info).WaitForExit();
		}
	}

	public class SiteTests:IClassFixture<Site> {

		/// <summary>Makes and reads tickets with the module's own cipher; the test config has the site's secretKey.</summary>
		class Tickets:FFAuthenticationModule {
			public Tickets() {
				Init(new HttpApplication());
			}
			public DateTime Expires(string cookie) {
				return DecriptCookie(cookie).ExpirationDate;
			}
			public string Make(int person,DateTime expireAt) {
				return EncriptCookie(new Ticket(person,expireAt));
			}
		}

		class Reply {
			public HttpStatusCode Status;
			public string Location,Body;
		}

		static Reply Request(string path,CookieContainer jar,string form) {
			HttpWebRequest req=(HttpWebRequest)WebRequest.Create("http://127.0.0.1:8080"+path);
			// Redirects are not followed, so the tests can check the 302 status and its Location
			// themselves.
			req.AllowAutoRedirect=false;
			req.CookieContainer=jar;
			if(form!=null) {
				req.Method="POST";
				req.ContentType="application/x-www-form-urlencoded";
				byte[] data=Encoding.ASCII.GetBytes(form);
				using(Stream s=req.GetRequestStream()) s.Write(data,0,data.Length);
			}
			HttpWebResponse response;
			// Error statuses such as 404 throw a WebException that carries the response, which
			// becomes a normal Reply. Only failures with no response are rethrown.
			try {
				response=(HttpWebResponse)req.GetResponse();
			} catch(WebException e) {
				if(e.Response==null) throw;
				response=(HttpWebResponse)e.Response;
			}
			using(response)
			using(StreamReader reader=new StreamReader(response.GetResponseStream())) {
				Reply reply=new Reply();
				reply.Status=response.StatusCode;
				reply.Location=response.Headers["Location"];
				reply.Body=reader.ReadToEnd();
				return reply;
			}
		}

		static CookieContainer Ticket(string value) {
			CookieContainer jar=new CookieContainer();
			jar.Add(new Cookie(".FF_ticket",value,"/","127.0.0.1"));
			return jar;
		}

		static Uri Site=new Uri("http://127.0.0.1:8080/");

		[Fact]
		public void SignInThroughTheCookie() {
			CookieContainer admin=new CookieContainer();
			Reply r=Request("/default.aspx",admin,null);
			Assert.Equal(HttpStatusCode.Found,r.Status);
			Assert.Equal("/login.aspx",r.Location);
			Assert.Equal("/default.aspx",admin.GetCookies(Site)["redirect"].Value);

			Assert.Contains("Incorrect password",Request("/login.aspx",admin,"login=admin&password=x").Body);
			r=Request("/login.aspx",admin,"login=admin&password=admin");
			Assert.Equal("/default.aspx",r.Location);
			string ticket=admin.GetCookies(Site)[".FF_ticket"].Value;
			// A window of 14 to 16 minutes checks an expiry of about 15 minutes, with a minute of
			// slack each way.
			Assert.InRange(new Tickets().Expires(ticket),DateTime.Now.AddMinutes(14),DateTime.Now.AddMinutes(16));
			Assert.Contains("<b class=\"login\">admin</b>, roles: everyone",Request("/default.aspx",admin,null).Body);

			CookieContainer guest=new CookieContainer();
			Request("/login.aspx",guest,"login=guest&password=guest");
			Assert.Equal(HttpStatusCode.NotFound,Request("/default.aspx",guest,null).Status);

			char c=ticket[10];
			// Changes index 10 to whichever of 'A' or 'B' differs from it. For example, "…A…"
			// becomes "…B…", so exactly one character changes.
			string altered=ticket.Substring(0,10)+(c=='A'?'B':'A')+ticket.Substring(11);
			Assert.Equal("/login.aspx",Request("/default.aspx",Ticket(altered),null).Location);
			// A ticket for person 1 that expired a minute ago is refused, while one that expires
			// in a minute is accepted.
			Assert.Equal("/login.aspx",Request("/default.aspx",Ticket(new Tickets().Make(1,DateTime.Now.AddMinutes(-1))),null).Location);
			Assert.Equal(HttpStatusCode.OK,Request("/default.aspx",Ticket(new Tickets().Make(1,DateTime.Now.AddMinutes(1))),null).Status);

			Request("/default.aspx?logout=1",admin,null);
			Assert.Equal(HttpStatusCode.Found,Request("/default.aspx",admin,null).Status);
		}

		[Fact]
		public void WorkerThreadsShareTheManager() {
			CookieContainer admin=new CookieContainer();
			Request("/login.aspx",admin,"login=admin&password=admin");
			string[] bodies=new string[24];
			Thread[] threads=new Thread[8];
			for(int t=0;t<threads.Length;t++) {
				// Copying into first gives each closure its own start value, because the delegates
				// all share the loop variable t. Thread t fills slots 3t to 3t+2, for example 6 to
				// 8 when t is 2. Eight threads fill all 24 slots, and no two threads write to the
				// same slot.
				int first=t*3;
				threads[t]=new Thread(delegate() {
					for(int i=first;i<first+3;i++) bodies[i]=Request("/default.aspx",admin,null).Body;
				});
				threads[t].Start();
			}
			foreach(Thread thread in threads) thread.Join();
			foreach(string body in bodies) Assert.Contains("<b class=\"login\">admin</b>",body);
		}
	}
}
