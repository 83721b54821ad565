/*
 * Two enums: a row's modification kind, and a rule's yes, no or inherited access.
 */
namespace ForceField.Controller
{
	using System.Data.SqlClient;
	using System.Web.UI;
	using dradelor.Database;

	internal enum FFModification
	{
		None,
		Updated,
		Inserted,
		Deleted
	}

	public enum FFRuleAccess
	{
		no = 0,
		yes = 1,
		inherited = 2
	}
}
