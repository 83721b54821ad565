/*
 * Tests the editing side of ForceField. Each test starts from Server.Start, sometimes with extra
 * seed SQL. It then changes actions, roles, persons, classes, objects, rules or role assignments
 * through an FFController's editors, and commits them with UpdateAll. Results are checked through
 * a new FFController or through the FFManager's lookups, logins and rights checks. The ids
 * expected for new rows therefore depend on how many rows the seed already holds.
 */
using System;
using dradelor.Database;
using ForceField;
using ForceField.Controller;
using Xunit;

namespace Tests {

	public class ControllerTests {

		/// <summary>
		/// Seeds person 2, bob, with password b. The row ends in a newline so the statements
		/// appended after it start on a line of their own.
		/// </summary>
		const string Bob="INSERT INTO FF_Person (person_id, login, password, locked) VALUES (2, 'bob', 'b', 0)\n";

		[Fact]
		public void Actions() {
			FFManager m=Server.Start(null);
			FFController c=new FFController();
			FFActionEditor a=c.CreateAction();
			a.Name="write";
			a.Description="Write";
			c.UpdateAll();
			// UpdateAll is expected to fill in the editor's Id. The value 2 follows the single
			// action in the seed, which the final Assert.Single also relies on.
			Assert.Equal(2,a.Id);
			c=new FFController();
			a=c.GetAction("write");
			Assert.Equal("Write",a.Description);
			a.Name="edit";
			c.UpdateAll();
			Assert.Null(m.GetAction("write"));
			Assert.Equal(2,m.GetAction("edit").Id);
			c=new FFController();
			c.GetAction(2).Delete();
			c.UpdateAll();
			Assert.Single(new FFController().GetActions());
		}

		[Fact]
		public void Roles() {
			FFManager m=Server.Start(null);
			FFController c=new FFController();
			FFRoleEditor r=c.CreateRole();
			r.Name="editor";
			c.UpdateAll();
			// Both id 3 and the closing count of 2 assume the seed holds exactly two roles.
			Assert.Equal(3,r.Id);
			c=new FFController();
			c.GetRole("editor").Description="Edits";
			c.UpdateAll();
			Assert.Equal("Edits",m.GetRole(3).Description);
			c=new FFController();
			c.GetRole(3).Delete();
			c.UpdateAll();
			Assert.Equal(2,new FFController().GetRoles().Length);
		}

		[Fact]
		public void Persons() {
			FFManager m=Server.Start(null);
			FFController c=new FFController();
			FFPersonEditor p=c.CreatePerson();
			p.Login="bob";
			p.Password="b";
			c.UpdateAll();
			Assert.Equal(2,p.Id);
			// Each successful login is followed by Logout, because a second Login while someone is
			// logged in throws FFInvalidAuthenticationStateException.
			m.Login("bob","b");
			m.Logout();
			c=new FFController();
			c.GetPerson("bob").Password="new";
			c.UpdateAll();
			Assert.Throws<FFWrongPasswordException>(() => m.Login("bob","b"));
			m.Login("bob","new");
			m.Logout();
			c=new FFController();
			c.GetPerson(2).Locked=true;
			c.UpdateAll();
			Assert.Throws<FFAccountLockedException>(() => m.Login("bob","new"));
			c=new FFController();
			c.GetPerson(2).Delete();
			c.UpdateAll();
			Assert.Throws<FFInvalidUserException>(() => m.GetPerson("bob"));
		}

		[Fact]
		public void Classes() {
			FFManager m=Server.Start(null);
			FFController c=new FFController();
			FFClassEditor doc=c.CreateClass();
			doc.Name="doc";
			doc.Parent=c.GetClass("root");
			FFObjectEditor o=c.CreateObject();
			o.SecurityClass=doc;
			o.Parent=c.GetObject(1);
			c.UpdateAll();

			c=new FFController();
			doc=c.GetClass("doc");
			Assert.Equal(1,doc.Parent.Id);
			FFClassEditor root=c.GetClass(1);
			// doc already has root as its parent, so making doc root's parent would close a loop;
			// the editor is expected to refuse with ArgumentException.
			Assert.Throws<ArgumentException>(() => root.Parent=doc);

			o=c.GetObject(2);
			// Asks for a class of the object's own, which comes back explicit. Once object 2 is
			// switched to it, its rule lets everyone read that object.
			FFClassEditor ex=c.GetClassForObject(m.GetObjectHandle(2));
			Assert.True(ex.IsExplicit);
			ex.Rules.Add(m.GetAction("read"),m.GetRole("everyone"),FFRuleAccess.yes);
			o.SecurityClass=ex;
			c.UpdateAll();
			Assert.Equal(2,new FFController().GetClasses().Length);
			// The explicit class is counted only when GetClasses is passed true: 2 without it, 3
			// with it.
			Assert.Equal(3,new FFController().GetClasses(true).Length);

			c=new FFController();
			// Asking again for the same object must return the existing explicit class rather than
			// make another, as the unchanged count of 2 confirms.
			FFClassEditor again=c.GetClassForObject(m.GetObjectHandle(2));
			Assert.Equal(ex.Id,again.Id);
			again.Description="edited";
			c.UpdateAll();
			Assert.Equal(2,new FFController().GetClasses().Length);
			Assert.True(m.User.CheckRights(m.GetAction("read"),m.GetObjectHandle(2)));
			using(new DbOpen(m.Connection)) {
				c=new FFController();
				Assert.Equal("doc",c.GetClass("doc").Name);
				Assert.Equal(ex.Id,c.GetObject(2).SecurityClass.Id);
			}
		}

		[Fact]
		public void Rules() {
			FFManager m=Server.Start(Bob+"INSERT INTO FF_Role (role_id, name, description, internal) VALUES (3, 'editor', '', 0)\n"+
				"INSERT INTO FF_PersonRole (person, role, context) VALUES (2, 3, 1)");
			FFAction read=m.GetAction("read");
			FFController c=new FFController();
			FFClassEditor root=c.GetClass(1);
			root.Rules.Add(read,m.GetPerson("bob"),FFRuleAccess.yes);
			root.Rules.Add(read,m.GetRole("editor"),FFRuleAccess.no);
			root.Rules.Add(read,m.GetRole("everyone"),FFRuleAccess.yes);
			c.UpdateAll();
			m.Login("bob","b");
			Assert.True(m.User.CheckRights(read,m.RootObject));

			// InsertBefore moves bob's rule (first) to just before everyone's (third), giving
			// editor no, bob yes, everyone yes. Bob is an editor, so the no now comes first and
			// reading is refused.
			root.InsertBefore(root.Rules[0],root.Rules[2]);
			c.UpdateAll();
			Assert.False(m.User.CheckRights(read,m.RootObject));
			root.Rules.Add(read,m.GetRole("owner"),FFRuleAccess.no);
			root.Rules.Add(read,m.GetPerson("admin"),FFRuleAccess.yes);
			c.UpdateAll();

			c=new FFController();
			root=c.GetClass(1);
			Assert.Equal(new string[] { "editor",null,"everyone","owner" },new string[] { root.Rules[0].Role.Name,null,root.Rules[2].Role.Name,root.Rules[3].Role.Name });
			Assert.Equal(2,root.Rules[1].Person.Id);
			// With editor's rule deleted and everyone's turned to no, the list is bob yes,
			// everyone no, owner no, admin yes. Bob can read; after Logout, the anonymous user
			// stops at everyone no.
			root.Rules[2].Access=FFRuleAccess.no;
			root.Rules[0].Delete();
			c.UpdateAll();
			Assert.True(m.User.CheckRights(read,m.RootObject));
			m.Logout();
			Assert.False(m.User.CheckRights(read,m.RootObject));
			root=new FFController().GetClass(1);
			Assert.Equal(4,root.Rules.Count);
			Assert.Equal(FFRuleAccess.no,root.Rules[1].Access);
		}

		[Fact]
		public void Objects() {
			FFManager m=Server.Start(null);
			FFController c=new FFController();
			FFPersonEditor kim=c.CreatePerson();
			kim.Login="kim";
			FFClassEditor shelf=c.CreateClass();
			shelf.Name="shelf";
			shelf.Parent=c.GetClass(1);
			FFClassEditor doc=c.CreateClass();
			doc.Name="doc";
			doc.Parent=shelf;
			FFObjectEditor folder=c.CreateObject();
			folder.SecurityClass=shelf;
			folder.Parent=c.GetObject(1);
			folder.Owner=kim;
			FFObjectEditor paper=c.CreateObject();
			paper.SecurityClass=doc;
			paper.Parent=folder;
			c.UpdateAll();
			// A single UpdateAll stores new editors that refer to one another: paper's parent and
			// folder's owner had no ids before the commit.
			Assert.Equal(new int[] { 2,3 },new int[] { folder.Id,paper.Id });
			folder=new FFController().GetObject(2);
			Assert.Equal(new object[] { "kim","shelf" },new object[] { folder.Owner.Login,folder.SecurityClass.Name });

			c=new FFController();
			paper=c.GetObject(3);
			FFPersonEditor lee=c.CreatePerson();
			lee.Login="lee";
			paper.Owner=lee;
			c.UpdateAll();
			paper=new FFController().GetObject(3);
			Assert.Equal(new object[] { "lee","doc",2 },new object[] { paper.Owner.Login,paper.SecurityClass.Name,paper.Parent.Id });

			c=new FFController();
			c.GetObject(3).Parent=null;
			c.UpdateAll();
			// An object's parent may be cleared to null. A deleted object is looked up as null,
			// not with an exception as for a deleted person.
			Assert.Null(new FFController().GetObject(3).Parent);
			c=new FFController();
			c.GetObject(3).Delete();
			c.UpdateAll();
			Assert.Null(new FFController().GetObject(3));
		}

		[Fact]
		public void Assignments() {
			FFManager m=Server.Start(Bob+"INSERT INTO FF_Role (role_id, name, description, internal) VALUES (3, 'editor', '', 0)\n"+
				"INSERT INTO FF_Object (object_id, owner, class, parent) VALUES (2, NULL, 1, 1)");
			FFController c=new FFController();
			c.AssignRole(m.GetPerson("bob"),m.GetRole("editor"),m.GetObjectHandle(2));
			c.AssignRole(m.GetPerson("admin"),m.GetRole("editor"),m.RootObject);
			c.UpdateAll();

			c=new FFController();
			using(new DbOpen(m.Connection)) {
				// A null argument leaves that part unfiltered: bob has one assignment, and role
				// editor has two (bob at object 2, admin at the root).
				Assert.Single(c.GetAssignments(m.GetPerson("bob"),null,null));
				Assert.Equal(2,c.GetAssignments(null,m.GetRole("editor"),null).Length);
			}
			FFPersonRoleEditor[] at=c.GetAssignments(null,null,m.GetObjectHandle(2));
			Assert.Equal(new object[] { "bob","editor",2 },new object[] { at[0].Person.Login,at[0].Role.Name,at[0].Context.Id });
			at[0].Delete();
			c.UpdateAll();
			Assert.Single(new FFController().GetAssignments(null,null,null));
		}
	}
}
