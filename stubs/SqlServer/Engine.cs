// Stand-in for Microsoft SQL Server (see Program.cs): parses each T-SQL batch with ScriptDom, runs the
// control flow, variables, procedures and inline functions itself and hands every query to SQLite,
// with the variables bound as SQLite parameters.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

class Engine
{
	enum Flow { Next, Break, Return }

	class Function
	{
		public List<string> Parameters;
		public string Body;
	}

	readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");
	readonly Dictionary<string, CreateProcedureStatement> procedures = new Dictionary<string, CreateProcedureStatement>(StringComparer.OrdinalIgnoreCase);
	readonly Dictionary<string, Function> functions = new Dictionary<string, Function>(StringComparer.OrdinalIgnoreCase);

	public Engine()
	{
		db.Open();
	}

	public void Batch(string sql, Dictionary<string, object> vars, Tds o, byte done)
	{
		IList<ParseError> errors;
		TSqlFragment script = new TSql160Parser(true).Parse(new StringReader(sql), out errors);
		if (errors.Count > 0)
			throw new Exception("Line " + errors[0].Line + ": " + errors[0].Message);
		foreach (TSqlBatch batch in ((TSqlScript)script).Batches)
			foreach (TSqlStatement s in batch.Statements)
				if (Exec(s, vars, o, done) == Flow.Return)
					return;
	}

	public Dictionary<string, object> Call(string name, Dictionary<string, object> args, Tds o)
	{
		CreateProcedureStatement p = Procedure(name);
		Dictionary<string, object> vars = new Dictionary<string, object>();
		foreach (ProcedureParameter pp in p.Parameters)
		{
			string key = pp.VariableName.Value.ToLowerInvariant();
			object v;
			// A parameter that has no default and is not passed gets null here; SQL Server instead
			// rejects the call with an error.
			vars[key] = args.TryGetValue(key, out v) ? v : pp.Value == null ? null : Scalar(pp.Value, vars);
		}
		foreach (TSqlStatement s in p.StatementList.Statements)
			if (Exec(s, vars, o, Tds.DONEINPROC) == Flow.Return)
				break;
		return vars;
	}

	CreateProcedureStatement Procedure(string name)
	{
		// Only the last part of the name is kept, so any schema or database prefix is ignored in
		// the lookup, unlike SQL Server, which resolves the named schema.
		name = name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']');
		CreateProcedureStatement p;
		if (!procedures.TryGetValue(name, out p))
			throw new Exception("Could not find stored procedure '" + name + "'.");
		return p;
	}

	Flow Exec(TSqlStatement s, Dictionary<string, object> vars, Tds o, byte done)
	{
		switch (s)
		{
			case BeginEndBlockStatement b:
				foreach (TSqlStatement inner in b.StatementList.Statements)
				{
					Flow f = Exec(inner, vars, o, done);
					if (f != Flow.Next) return f;
				}
				return Flow.Next;
			case IfStatement i:
				if (Test(i.Predicate, vars)) return Exec(i.ThenStatement, vars, o, done);
				return i.ElseStatement == null ? Flow.Next : Exec(i.ElseStatement, vars, o, done);
			case WhileStatement w:
				while (Test(w.Predicate, vars))
				{
					Flow f = Exec(w.Statement, vars, o, done);
					if (f == Flow.Break) break;
					if (f == Flow.Return) return f;
				}
				return Flow.Next;
			case BreakStatement _:
				return Flow.Break;
			case ReturnStatement _:
				return Flow.Return;
			case DeclareVariableStatement d:
				foreach (DeclareVariableElement e in d.Declarations)
					vars[e.VariableName.Value.ToLowerInvariant()] = e.Value == null ? null : Scalar(e.Value, vars);
				return Flow.Next;
			case SetVariableStatement sv:
				vars[sv.Variable.Name.ToLowerInvariant()] = Scalar(sv.Expression, vars);
				return Flow.Next;
			case CreateProcedureStatement cp:
				// A second CREATE PROCEDURE with the same name silently replaces the first here,
				// where SQL Server fails because the object already exists.
				procedures[cp.ProcedureReference.Name.BaseIdentifier.Value] = cp;
				return Flow.Next;
			case CreateFunctionStatement cf:
				Function fn = new Function();
				fn.Parameters = cf.Parameters.Select(p => p.VariableName.Value.ToLowerInvariant()).ToList();
				fn.Body = Translate(((SelectFunctionReturnType)cf.ReturnType).SelectStatement);
				functions[cf.Name.BaseIdentifier.Value] = fn;
				return Flow.Next;
			case ExecuteStatement ex:
				ExecutableProcedureReference proc = (ExecutableProcedureReference)ex.ExecuteSpecification.ExecutableEntity;
				string name = proc.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
				CreateProcedureStatement target = Procedure(name);
				Dictionary<string, object> args = new Dictionary<string, object>();
				string[] keys = new string[proc.Parameters.Count];
				for (int k = 0; k < keys.Length; k++)
				{
					ExecuteParameter a = proc.Parameters[k];
					keys[k] = (a.Variable != null ? a.Variable.Name : target.Parameters[k].VariableName.Value).ToLowerInvariant();
					args[keys[k]] = Scalar(a.ParameterValue, vars);
				}
				Dictionary<string, object> result = Call(name, args, o);
				for (int k = 0; k < keys.Length; k++)
				{
					if (proc.Parameters[k].IsOutput)
						vars[((VariableReference)proc.Parameters[k].ParameterValue).Name.ToLowerInvariant()] = result[keys[k]];
				}
				return Flow.Next;
			default:
				Query(Translate(s), vars, o, done);
				return Flow.Next;
		}
	}

	bool Test(BooleanExpression predicate, Dictionary<string, object> vars)
	{
		return Convert.ToInt64(Run("SELECT CASE WHEN " + Translate(predicate) + " THEN 1 ELSE 0 END", vars)) == 1;
	}

	object Scalar(ScalarExpression e, Dictionary<string, object> vars)
	{
		return Run("SELECT " + Translate(e), vars);
	}

	SqliteCommand Command(string sql, Dictionary<string, object> vars)
	{
		SqliteCommand cmd = db.CreateCommand();
		cmd.CommandText = sql;
		foreach (KeyValuePair<string, object> v in vars)
			cmd.Parameters.AddWithValue(v.Key, v.Value ?? DBNull.Value);
		return cmd;
	}

	object Run(string sql, Dictionary<string, object> vars)
	{
		using (SqliteCommand cmd = Command(sql, vars))
		{
			object v = cmd.ExecuteScalar();
			return v == DBNull.Value ? null : v;
		}
	}

	void Query(string sql, Dictionary<string, object> vars, Tds o, byte done)
	{
		using (SqliteCommand cmd = Command(sql, vars))
		using (SqliteDataReader r = cmd.ExecuteReader())
		{
			if (r.FieldCount == 0)
			{
				o.Done(done, r.RecordsAffected >= 0 ? 0x11 : 0x01, Math.Max(r.RecordsAffected, 0));
				return;
			}
			List<object[]> rows = new List<object[]>();
			string[] declared = new string[r.FieldCount];
			while (r.Read())
			{
				object[] row = new object[r.FieldCount];
				for (int i = 0; i < row.Length; i++)
				{
					row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
					if (rows.Count == 0) declared[i] = r.GetDataTypeName(i).ToLowerInvariant();
				}
				rows.Add(row);
			}
			o.U8(0x81).U16(r.FieldCount);
			TdsType[] types = new TdsType[r.FieldCount];
			for (int i = 0; i < types.Length; i++)
			{
				string d = declared[i] ?? "";
				if (rows.Count == 0) try { d = r.GetDataTypeName(i).ToLowerInvariant(); } catch (Exception) { }
				// The column type is inferred from SQLite's declared type and the values. Anything
				// that is not bit, tinyint or text is sent as a 4-byte int, whereas SQL Server
				// reports each column's real type.
				types[i] = d == "bit" ? TdsType.Bit : d == "tinyint" ? TdsType.TinyInt
					: d.Contains("char") || rows.Any(row => row[i] is string) ? TdsType.NVarChar : TdsType.Int;
				o.U32(0).U16(1);
				types[i].WriteInfo(o);
				o.BVar(r.GetName(i));
			}
			foreach (object[] row in rows)
			{
				o.U8(0xD1);
				for (int i = 0; i < row.Length; i++) types[i].WriteValue(o, row[i]);
			}
			o.Done(done, 0x11, rows.Count);
		}
	}

	/// <summary>
	/// The fragment's own tokens, with what SQLite lacks rewritten: no dbo. prefixes, || for string +,
	/// LIMIT for TOP, IDENTITY columns as AUTOINCREMENT keys, inline functions as subqueries.
	/// </summary>
	string Translate(TSqlFragment fragment)
	{
		Rewriter w = new Rewriter(this, fragment.ScriptTokenStream);
		fragment.Accept(w);
		return w.Emit(fragment.FirstTokenIndex, fragment.LastTokenIndex);
	}

	class Rewriter : TSqlFragmentVisitor
	{
		readonly Engine engine;
		readonly IList<TSqlParserToken> tokens;
		readonly Dictionary<int, KeyValuePair<int, Func<string>>> spans = new Dictionary<int, KeyValuePair<int, Func<string>>>();
		readonly Dictionary<int, Func<string>> after = new Dictionary<int, Func<string>>();

		public Rewriter(Engine engine, IList<TSqlParserToken> tokens)
		{
			this.engine = engine;
			this.tokens = tokens;
		}

		void Replace(int first, int last, Func<string> text)
		{
			KeyValuePair<int, Func<string>> outer;
			if (spans.TryGetValue(first, out outer) && outer.Key >= last)
				return;
			spans[first] = new KeyValuePair<int, Func<string>>(last, text);
		}

		public string Emit(int first, int last)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = first; i <= last; i++)
			{
				Func<string> tail;
				KeyValuePair<int, Func<string>> span;
				if (spans.TryGetValue(i, out span))
				{
					sb.Append(span.Value());
					i = span.Key;
				}
				else
				{
					TSqlParserToken t = tokens[i];
					switch (t.TokenType)
					{
						case TSqlTokenType.Variable: sb.Append(t.Text.ToLowerInvariant()); break;
						case TSqlTokenType.UnicodeStringLiteral: sb.Append(t.Text.Substring(1)); break;
						case TSqlTokenType.SingleLineComment:
						case TSqlTokenType.MultilineComment: sb.Append(' '); break;
						default: sb.Append(t.Text); break;
					}
				}
				if (after.TryGetValue(i, out tail)) sb.Append(tail());
			}
			return sb.ToString();
		}

		public override void Visit(SchemaObjectName node)
		{
			if (node.SchemaIdentifier != null && node.BaseIdentifier != null)
				Replace(node.SchemaIdentifier.FirstTokenIndex, node.BaseIdentifier.FirstTokenIndex - 1, () => "");
		}

		public override void Visit(SchemaObjectFunctionTableReference node)
		{
			Function f;
			if (!engine.functions.TryGetValue(node.SchemaObject.BaseIdentifier.Value, out f))
				return;
			Replace(node.FirstTokenIndex, node.LastTokenIndex, () =>
			{
				Dictionary<string, string> args = new Dictionary<string, string>();
				for (int i = 0; i < f.Parameters.Count; i++)
					args[f.Parameters[i]] = "(" + Emit(node.Parameters[i].FirstTokenIndex, node.Parameters[i].LastTokenIndex) + ")";
				string body = Regex.Replace(f.Body, @"@\w+", m => args.ContainsKey(m.Value) ? args[m.Value] : m.Value);
				return "(" + body + ") " + (node.Alias != null ? node.Alias.Value : node.SchemaObject.BaseIdentifier.Value);
			});
		}

		public override void Visit(BinaryExpression node)
		{
			if (node.BinaryExpressionType != BinaryExpressionType.Add || !(IsString(node.FirstExpression) || IsString(node.SecondExpression)))
				return;
			for (int i = node.FirstExpression.LastTokenIndex + 1; i < node.SecondExpression.FirstTokenIndex; i++)
				if (tokens[i].TokenType == TSqlTokenType.Plus)
					Replace(i, i, () => "||");
		}

		static bool IsString(ScalarExpression e)
		{
			if (e is StringLiteral) return true;
			if (e is ParenthesisExpression p) return IsString(p.Expression);
			if (e is CastCall c && c.DataType is SqlDataTypeReference t)
				return t.SqlDataTypeOption.ToString().Contains("Char");
			return e is BinaryExpression b && b.BinaryExpressionType == BinaryExpressionType.Add && (IsString(b.FirstExpression) || IsString(b.SecondExpression));
		}

		public override void Visit(QuerySpecification node)
		{
			TopRowFilter top = node.TopRowFilter;
			if (top == null)
				return;
			Replace(top.FirstTokenIndex, top.LastTokenIndex, () => "");
			after[node.LastTokenIndex] = () => " LIMIT " + Emit(top.Expression.FirstTokenIndex, top.Expression.LastTokenIndex);
		}

		public override void Visit(ColumnDefinition node)
		{
			if (node.IdentityOptions != null)
				Replace(node.FirstTokenIndex, node.LastTokenIndex, () => node.ColumnIdentifier.Value + " INTEGER PRIMARY KEY AUTOINCREMENT");
		}
	}
}
