// Stand-in for the talnerex.SPS data layer's access to SQL Server: runs the platform's SQL on PostgreSQL through Npgsql.
namespace talnerex.SPS.DataLayer
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Linq;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using Npgsql;
	using talnerex.SPS.Config;
	using talnerex.SPS.DataLayer.Transaction;

	/// <summary>
	/// Runs SQL on the database of the setting talnerex.SPS.DataLayer-connectionString; <c>@p0</c>, <c>@p1</c>... are the arguments.
	/// </summary>
	internal static class Db
	{
		public static T Run<T>(string sql, IEnumerable<NpgsqlParameter> parameters, Func<NpgsqlCommand, T> run, SPSTransaction transaction = null)
		{
			var connection = transaction?.Connection ?? Open();
			try
			{
				using (var command = new NpgsqlCommand(sql, connection, transaction?.Transaction))
				{
					command.Parameters.AddRange(parameters.ToArray());
					return run(command);
				}
			}
			finally
			{
				if (transaction == null) connection.Dispose();
			}
		}

		public static NpgsqlConnection Open()
		{
			var connection = new NpgsqlConnection(Provider.Instance["talnerex.SPS.DataLayer-connectionString"]);
			connection.Open();
			return connection;
		}

		public static IEnumerable<NpgsqlParameter> Arguments(object[] args) =>
			args.Select((value, i) => new NpgsqlParameter("p" + i, value ?? DBNull.Value));

		public static DataTable Table(string sql, params object[] args) => Run(sql, Arguments(args), command =>
		{
			var table = new DataTable();
			new NpgsqlDataAdapter(command).Fill(table);
			return table;
		});

		public static object Scalar(string sql, params object[] args) => Run(sql, Arguments(args), command => command.ExecuteScalar());

		public static int Execute(string sql, params object[] args) => Run(sql, Arguments(args), command => command.ExecuteNonQuery());
	}

	/// <summary>
	/// Turns the SQL Server text and the ASQL of the files into PostgreSQL. String literals stay as they are.
	/// ASQL: <c>T(Class).Attr</c> reads the class of the same object; <c>Relation.Attr</c> and <c>Relation[expression]</c>
	/// read the referenced class (a pickup on its key attribute, a class on ID).
	/// </summary>
	internal static class Asql
	{
		private static readonly Regex _asql = new Regex(@"\bT\((\w+)\)\.(\w+)|\b(\w+)(?:(\[)|\.(\w+))");
		private static int _aliases;

		public static string ToPostgres(string sql, string className = null)
		{
			var literals = new List<string>();
			var text = Regex.Replace(sql, "'(?:[^']|'')*'", m =>
			{
				literals.Add(m.Value);
				return "\u0001" + (literals.Count - 1) + "\u0002";
			});
			if (className != null) text = Relations(text, className, "t");
			text = Regex.Replace(text, @"\[([^\]]+)\]", m => "\"" + m.Groups[1].Value.ToLowerInvariant() + "\"");
			text = Regex.Replace(text, @"^\s*;\s*with\b", "with recursive", RegexOptions.IgnoreCase);
			text = Regex.Replace(text, @"\bGetUTCDate\(\)", "(now() at time zone 'utc')", RegexOptions.IgnoreCase);
			return Regex.Replace(text, "\u0001(\\d+)\u0002", m => literals[int.Parse(m.Groups[1].Value)]);
		}

		private static string Relations(string text, string className, string alias)
		{
			var relations = Db.Table(
				"select a.Name, a.ReferencedClass, coalesce(a.PickupKey, 'ID') as KeyName from SPSSchemaAttribute a join SPSSchemaClass c on c.ID = a.ClassID where c.Name = @p0 and a.ReferencedClass is not null",
				className).Rows.Cast<DataRow>().ToDictionary(row => (string)row["Name"], StringComparer.OrdinalIgnoreCase);
			var result = new StringBuilder();
			var position = 0;
			for (var m = _asql.Match(text); m.Success; m = _asql.Match(text, position))
			{
				result.Append(text, position, m.Index - position);
				position = m.Index + m.Length;
				var a = "_r" + Interlocked.Increment(ref _aliases);
				if (m.Groups[1].Success)
				{
					result.Append($"(select {a}.{m.Groups[2]} from {m.Groups[1]} {a} where {a}.\"expression-objectid\" = {alias}.\"expression-objectid\" limit 1)");
					continue;
				}
				if (!relations.TryGetValue(m.Groups[3].Value, out var relation))
				{
					result.Append(m.Value);
					continue;
				}
				string column;
				if (m.Groups[4].Success)
				{
					var end = position;
					for (var depth = 1; depth > 0; end++) depth += text[end] == '[' ? 1 : text[end] == ']' ? -1 : 0;
					column = Relations(text.Substring(position, end - position - 1), (string)relation["ReferencedClass"], a);
					position = end;
				}
				else
				{
					column = a + "." + m.Groups[5].Value;
				}
				result.Append($"(select {column} from {relation["ReferencedClass"]} {a} where {a}.{relation["KeyName"]} = {alias}.{m.Groups[3]} limit 1)");
			}
			return result.Append(text, position, text.Length - position).ToString();
		}
	}

	public static class AsqlHelper
	{
		public static string BuildInCondition(string column, IEnumerable<Guid> ids)
		{
			var list = string.Join(", ", ids.Select(id => "'" + id + "'"));
			return list.Length == 0 ? "1 = 0" : $"{column} IN ({list})";
		}
	}
}

namespace talnerex.SPS.DataLayer.Command
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;
	using System.Linq;
	using Npgsql;

	/// <summary>
	/// Runs a command's text, in the SQL Server dialect the files write, with its parameters.
	/// </summary>
	public static class DirectDbCommand
	{
		public static void FillDataSet(SqlCommand command, DataSet dataSet, int count, int start) =>
			Run(command, c => new NpgsqlDataAdapter(c).Fill(dataSet, start, Math.Max(count, 0), "Table"));

		public static int ExecuteNonQuery(SqlCommand command) => Run(command, c => c.ExecuteNonQuery());

		private static T Run<T>(SqlCommand command, Func<NpgsqlCommand, T> run) =>
			Db.Run(Asql.ToPostgres(command.CommandText),
				command.Parameters.Cast<SqlParameter>().Select(p => new NpgsqlParameter(p.ParameterName, p.Value ?? DBNull.Value)), run);
	}

	/// <summary>
	/// Inserts into the target class, for each row of the source class under the where expression, the given expressions.
	/// </summary>
	public class InsertQueryCommand
	{
		private readonly List<string> _statements = new List<string>();

		public InsertQueryCommand(Guid targetClassId, string columns, bool generateIds, Guid sourceClassId, string expressions, string whereExpression)
		{
			var source = SPSDataEngineSchemaReader.ClassGetNameFromID(sourceClassId);
			var id = generateIds ? "ID, " : "";
			var newId = generateIds ? "gen_random_uuid(), " : "";
			_statements.Add(Asql.ToPostgres(
				$"insert into {SPSDataEngineSchemaReader.ClassGetNameFromID(targetClassId)} ({id}{columns}) select {newId}{expressions} from {source} t where {whereExpression}", source));
		}

		public void Add(InsertQueryCommand command)
		{
			_statements.AddRange(command._statements);
		}

		/// <summary>
		/// Runs all statements as one batch, which the database runs in one transaction.
		/// </summary>
		public void Execute()
		{
			Db.Execute(string.Join(";\n", _statements));
		}
	}

	public class ScalarQueryCommand
	{
		private readonly string _sql;

		public ScalarQueryCommand(Guid classId, string expression, string whereExpression)
		{
			var className = SPSDataEngineSchemaReader.ClassGetNameFromID(classId);
			_sql = Asql.ToPostgres($"select {expression} from {className} t where {whereExpression} limit 1", className);
		}

		public object Result { get; private set; }

		public void Execute()
		{
			var value = Db.Scalar(_sql);
			Result = value == DBNull.Value ? null : value;
		}
	}
}

namespace talnerex.SPS.DataLayer.DataReader
{
	using System;

	public static class ClassReader
	{
		public static object GetValue(string className, Guid id, string expression) =>
			Db.Scalar(Asql.ToPostgres($"select {expression} from {className} t where t.ID = @p0", className), id);
	}

	public static class ObjectReader
	{
		public static object GetValue(Guid typeId, Guid objectId, string expression)
		{
			var className = SPSDataEngineSchemaReader.ClassGetNameFromID(SPSDataEngineSchemaReader.TypeGetClassIDFromID(typeId));
			return Db.Scalar(Asql.ToPostgres($"select {expression} from {className} t where t.[Expression-ObjectID] = @p0", className), objectId);
		}
	}
}

namespace talnerex.SPS.DataLayer.Transaction
{
	using System;
	using System.Transactions;
	using Npgsql;

	public enum SPSTransactionScopeOption
	{
		Required = TransactionScopeOption.Required,
		RequiresNew = TransactionScopeOption.RequiresNew,
		Suppress = TransactionScopeOption.Suppress
	}

	public class SPSTransactionOptions
	{
		public SPSTransactionOptions(System.Data.IsolationLevel isolationLevel)
		{
			IsolationLevel = isolationLevel;
		}

		public System.Data.IsolationLevel IsolationLevel { get; }
	}

	/// <summary>
	/// A System.Transactions scope; the database connections opened in it enlist.
	/// </summary>
	public sealed class SPSTransactionScope : IDisposable
	{
		private readonly TransactionScope _scope;

		public SPSTransactionScope() : this(SPSTransactionScopeOption.Required, new SPSTransactionOptions(System.Data.IsolationLevel.ReadCommitted))
		{
		}

		public SPSTransactionScope(SPSTransactionScopeOption option, SPSTransactionOptions options)
		{
			var isolationLevel = (IsolationLevel)Enum.Parse(typeof(IsolationLevel), options.IsolationLevel.ToString());
			_scope = new TransactionScope((TransactionScopeOption)option, new TransactionOptions { IsolationLevel = isolationLevel });
		}

		/// <summary>
		/// The stand-in keeps no history of changes.
		/// </summary>
		public bool DisableHistory { get; set; }

		public void Complete() => _scope.Complete();

		public void Dispose() => _scope.Dispose();
	}

	/// <summary>
	/// A database transaction that a caller opens, hands to the data layer and commits; disposing it uncommitted rolls it back.
	/// </summary>
	public sealed class SPSTransaction : IDisposable
	{
		public SPSTransaction()
		{
			Connection = Db.Open();
			Transaction = Connection.BeginTransaction();
		}

		internal NpgsqlConnection Connection { get; }
		internal NpgsqlTransaction Transaction { get; }

		public void Commit() => Transaction.Commit();

		public void Dispose()
		{
			Transaction.Dispose();
			Connection.Dispose();
		}
	}
}
