/*
 * Tests FFManager against the seeded database: lookups, logins and their events, rights checks,
 * and roles inside contexts. It also tests the Notify and Clear methods that make the manager see
 * rows changed behind its back through Server.Scalar. Most tests start from Scenario, and Can logs
 * in afresh for each question so that one test can ask as several users.
 */
using System;
using System.Collections;
using System.Data;
using System.Threading;
using System.Xml;
using dradelor.Database;
using ForceField;
using Xunit;

namespace Tests {

	public class ManagerTests {

		/// <summary>
		/// Persons admin(1), bob(2), carol(3); role editor(3), assigned to bob at the root object; action write(2);
		/// classes root(1) > doc(2), and blank(3); objects root(1) > folder(2, bob's) > paper(3, carol's, a doc),
		/// and root > loose(4, a blank).
		/// </summary>
		const string Scenario=@"
			INSERT INTO FF_Person (person_id, login, password, locked) VALUES (2, 'bob', 'b', 0), (3, 'carol', 'c', 0)
			INSERT INTO FF_Role (role_id, name, description, internal) VALUES (3, 'editor', '', 0)
			INSERT INTO FF_Action (action_id, name, description, internal) VALUES (2, 'write', '', 0)
			INSERT INTO FF_Class (class_id, name, description, parent, explicit) VALUES (2, 'doc', '', 1, 0), (3, 'blank', '', NULL, 0)
			INSERT INTO FF_Object (object_id, owner, class, parent) VALUES (2, 2, 1, 1), (3, 3, 2, 2), (4, NULL, 3, 1)
			INSERT INTO FF_PersonRole (person, role, context) VALUES (2, 3, 1)
			INSERT INTO FF_Rule (class, action, person, role, access, weight) VALUES
				(1, 1, NULL, 1, 1, 1), (1, 2, 1, NULL, 1, 2),
				(2, 2, NULL, 2, 1, 2), (2, 2, NULL, 3, 0, 1),
				(2, 1, NULL, 1, 0, 1), (2, 1, 3, NULL, 1, 2), (2, 1, NULL, 3, 2, 3)";

		/// <summary>
		/// First logs out whoever is authenticated, since Login throws while a user is logged in.
		/// It then logs in with the seeds' password convention: admin for admin, otherwise the
		/// login's first letter. A null login asks as the anonymous user.
		/// </summary>
		static bool Can(FFManager m,string login,string action,int obj) {
			if(m.User.Identity.IsAuthenticated) m.Logout();
			if(login!=null) m.Login(login,login=="admin"?"admin":login.Substring(0,1));
			return m.User.CheckRights(m.GetAction(action),m.GetObjectHandle(obj));
		}

		[Fact]
		public void DbOpenOpensAndCloses() {
			Server.Start(null);
			IDbConnection conn=DbManager.Get()["ForceField"];
			using(new DbOpen(conn)) {
				using(new DbOpen(conn)) {
					Assert.Equal(ConnectionState.Open,conn.State);
				}
				// The inner DbOpen ending leaves the connection open; only the outermost Dispose
				// closes it.
				Assert.Equal(ConnectionState.Open,conn.State);
			}
			Assert.Equal(ConnectionState.Closed,conn.State);

			Configuration config=(Configuration)System.Configuration.ConfigurationSettings.GetConfig("dradelor.Database");
			// Switches the shared settings to non-caching mode. There, disposing the DbOpen is
			// expected to close the connection and empty its connection string. Configure(true) at
			// the end puts caching mode back for the other tests.
			config.Mode=DbManagerMode.DoNotCacheConnections;
			DbManager.Configure(config);
			conn=DbManager.Get()["ForceField"];
			DbOpen open=new DbOpen(conn);
			Assert.Equal(ConnectionState.Open,conn.State);
			open.Dispose();
			Assert.Equal(ConnectionState.Closed,conn.State);
			Assert.Equal("",conn.ConnectionString);
			DbManager.Configure(true);
		}

		[Fact]
		public void SectionDefaultsAndEveryManagerGetsTheRoot() {
			XmlDocument doc=new XmlDocument();
			doc.LoadXml("<ForceField connection='c' />");
			FFConfig cfg=(FFConfig)new FFConfigurator().Create(null,null,doc.DocumentElement);
			Assert.Equal(new object[] { ".FF_ticket",null,1,(short)15,"redirect","" },
				new object[] { cfg.Cookie,cfg.CookieScope,cfg.Root,cfg.Timeout,cfg.RedirectCookie,cfg.LoginUrl });
			// without a secretKey each process makes its own, so no key is known beforehand
			Assert.NotEqual(cfg.SecretKey,((FFConfig)new FFConfigurator().Create(null,null,doc.DocumentElement)).SecretKey);
			doc.LoadXml("<ForceField cookie='k' cookieScope='domain' secretKey='s' schemaRoot='5' timeout='30' loginUrl='/in' redirectCookie='r' />");
			cfg=(FFConfig)new FFConfigurator().Create(null,null,doc.DocumentElement);
			Assert.Equal(new object[] { "k","domain","s",5,(short)30,"r","/in" },
				new object[] { cfg.Cookie,cfg.CookieScope,cfg.SecretKey,cfg.Root,cfg.Timeout,cfg.RedirectCookie,cfg.LoginUrl });

			Server.Start(null);
			FFManager other=null;
			// A manager fetched on another thread must also have root object 1.
			Thread thread=new Thread(delegate() { other=FFManager.Get(); });
			thread.Start();
			thread.Join();
			Assert.Equal(1,other.RootObject.Id);
		}

		[Fact]
		public void LoginAndLogout() {
			FFManager m=Server.Start(null);
			ArrayList events=new ArrayList();
			m.OnLogin+=delegate(object s,FFEventArgs e) { events.Add(e.Reason); };
			m.OnLogout+=delegate(object s,FFEventArgs e) { events.Add(e.Reason); };
			m.OnLoginFailure+=delegate(object s,FFEventArgs e) { events.Add(e.Reason); };

			Assert.Throws<FFInvalidUserException>(() => m.Login("nobody","x"));
			Assert.Throws<FFWrongPasswordException>(() => m.Login("admin","x"));
			Assert.False(m.User.Identity.IsAuthenticated);
			Assert.Throws<FFInvalidAuthenticationStateException>(() => m.Logout());
			m.Login("admin","admin");
			Assert.Equal("admin",m.User.Identity.Name);
			Assert.Same(m.User,Thread.CurrentPrincipal);
			Assert.Throws<FFInvalidAuthenticationStateException>(() => m.Login("admin","admin"));
			m.Logout();
			Assert.False(Thread.CurrentPrincipal.Identity.IsAuthenticated);
			Assert.False(m.GetPerson("admin").Locked);
			// The lock is set directly in the table, and ClearCache is called before the login
			// that must see it.
			Server.Scalar("update FF_Person set locked = 1 where person_id = 1");
			m.ClearCache();
			Assert.Throws<FFAccountLockedException>(() => m.Login("admin","admin"));
			Assert.Equal(new object[] { FFEventReason.FailureNoSuchUser,FFEventReason.FailureWrongPassword,FFEventReason.SuccessLogin,
				FFEventReason.SuccessLogout,FFEventReason.FailureAccountLocked },events.ToArray());
		}

		[Fact]
		public void LookUps() {
			FFManager m=Server.Start(Scenario);
			Assert.Equal(2,m.GetPerson("bob").Id);
			Assert.Equal("carol",m.GetPerson(3).Login);
			Assert.Equal("editor",m.GetRole(3).Name);
			Assert.Equal(2,m.GetRole("owner").Id);
			Assert.Equal(3,m.GetRoles().Length);
			Assert.Equal("write",m.GetAction(2).Name);
			Assert.Equal(1,m.GetAction("read").Id);
			Assert.Equal(2,m.GetActions().Length);
			Assert.Equal("doc",m.GetClass(2).Name);
			Assert.Equal(3,m.GetClass("blank").Id);
			Assert.Equal(3,m.GetClasses().Length);

			// dave is inserted behind the manager. Looking that row up by login or by id is
			// expected to fail with ArgumentException, unlike 'nobody', which has no row at all.
			Server.Scalar("insert into FF_Person (person_id, login, password, locked) values (4, 'dave', 'd', 0)");
			using(new DbOpen(m.Connection)) {
				Assert.Throws<FFInvalidUserException>(() => m.GetPerson("nobody"));
				Assert.Throws<ArgumentException>(() => m.GetPerson("dave"));
			}
			Assert.Throws<ArgumentException>(() => m.GetPerson(4));
		}

		[Fact]
		public void CheckRights() {
			// Take admin writing paper (3, class doc). doc's write rules name only the owner and
			// editor roles, and admin is neither paper's owner nor assigned editor. So the answer
			// comes from the parent class, root, whose write rule for person 1 says yes.
			FFManager m=Server.Start(Scenario);
			Assert.True(Can(m,null,"read",1));    // role everyone
			Assert.False(Can(m,null,"write",1));  // no rule, no parent
			Assert.True(Can(m,"admin","write",1)); // person rule
			Assert.True(Can(m,"admin","write",3)); // the parent class's rule
			Assert.True(Can(m,"carol","write",3)); // owner
			Assert.False(Can(m,"bob","write",3));  // editor, assigned at an ancestor
			Assert.True(Can(m,"carol","read",3));  // heavier person rule before everyone's no
			Assert.False(Can(m,null,"read",3));    // everyone's no
			Assert.True(Can(m,"bob","read",3));    // inherited: the folder's answer
			Assert.True(Can(m,null,"read",4));     // no rule: the parent object's answer
		}

		[Fact]
		public void RolesAndContexts() {
			FFManager m=Server.Start(Scenario);
			Assert.True(m.User.IsInRole("everyone"));
			Assert.False(m.User.IsInRole("editor"));
			Assert.Equal("everyone",((FFRole)m.User.GetRoles().GetValue(0)).Name);

			m.Login("bob","b");
			FFPrincipal bob=m.User;
			// Role names match regardless of case, and logged-in bob's list holds only editor, not
			// everyone.
			Assert.True(bob.IsInRole("Editor"));
			Assert.False(bob.IsInRole("owner"));
			Assert.False(bob.IsInRole("nothing"));
			Assert.Equal(new string[] { "editor" },Names(bob.GetRoles()));
			// Entering folder 2, which bob owns, adds owner. LeaveContext returns to the root
			// object (id 1) and drops it again.
			bob.EnterContext(m.GetObjectHandle(2));
			Assert.True(bob.IsInRole("owner"));
			Assert.Equal(new string[] { "editor","owner" },Names(bob.GetRoles()));
			bob.LeaveContext();
			Assert.Equal(1,bob.Context.Id);
			Assert.False(bob.IsInRole("owner"));
		}

		static string[] Names(Array roles) {
			ArrayList names=new ArrayList();
			foreach(FFRole role in roles) names.Add(role.Name);
			// Sorted so the comparison does not depend on the order GetRoles returns.
			names.Sort();
			return (string[])names.ToArray(typeof(string));
		}

		[Fact]
		public void NotifyKeepsAnswersCurrent() {
			FFManager m=Server.Start(Scenario);
			Assert.True(Can(m,null,"read",4));
			// Each change below is made in the tables only. The first answer after each change is
			// expected to still be the old one, and only the matching Notify method brings the
			// manager up to date.
			Server.Scalar("update FF_Object set parent = NULL where object_id = 4");
			Assert.True(Can(m,null,"read",4));
			m.NotifyOnObjectChange(m.GetObjectHandle(4),FFObjectChange.ParentChanged);
			// Without a parent, loose (4) has only class blank, which has no rules yet, so the
			// anonymous read is refused.
			Assert.False(Can(m,null,"read",4));

			Server.Scalar("insert into FF_Rule (class, action, person, role, access, weight) values (3, 1, NULL, 1, 1, 1)");
			Assert.False(Can(m,null,"read",4));
			m.NotifyOnClassChange(m.GetClass(3));
			Assert.True(Can(m,null,"read",4));

			// Role writer (4) gets a write rule on root class 1. Bob can write folder 2 (class
			// root) only once he is assigned writer and the manager is told through
			// NotifyOnRolesChange.
			Server.Scalar("insert into FF_Role (role_id, name, description, internal) values (4, 'writer', '', 0);"+
				"insert into FF_Rule (class, action, person, role, access, weight) values (1, 2, NULL, 4, 1, 3)");
			Assert.False(Can(m,"bob","write",2));
			Server.Scalar("insert into FF_PersonRole (person, role, context) values (2, 4, 1)");
			Assert.False(Can(m,"bob","write",2));
			m.NotifyOnRolesChange(m.GetPerson("bob"),m.GetObjectHandle(1));
			Assert.True(Can(m,"bob","write",2));
			Assert.Equal(4,m.GetRole("writer").Id);

			Server.Scalar("insert into FF_Class (class_id, name, description, parent, explicit) values (5, '#5', '', NULL, 1), (6, '#6', '', NULL, 1);"+
				"insert into FF_Rule (class, action, person, role, access, weight) values (5, 1, NULL, 1, 1, 1), (6, 1, NULL, 1, 1, 1);"+
				"update FF_Object set class = 6 where object_id = 4");
			// Classes 5 and 6 are both explicit, but only 6 is in use, by object 4.
			// ClearUnusedClasses is expected to drop 5 and its rule and keep 6's.
			m.ClearUnusedClasses();
			Assert.Equal(0,Server.Scalar("select Count(*) from FF_Class where class_id = 5"));
			Assert.Equal(0,Server.Scalar("select Count(*) from FF_Rule where class = 5"));
			Assert.Equal(1,Server.Scalar("select Count(*) from FF_Rule where class = 6"));
		}
	}
}
