// Stand-in for the ERP host's API: the database connection. The host's SQL Server is replaced by
// PostgreSQL through Npgsql. The project's T-SQL text is kept as written and rewritten here before
// it is run; the helper objects it needs live in stubs/db/schema.sql.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace Sagede.OfficeLine.Data
{
    /// <summary>Every kind means plain SQL text.</summary>
    public enum GenericCommandType { Text = 1, SqlStringStatement = 1, SqlString = 1 }

    public interface IGenericConnection
    {
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
        string GetParameterPlaceholder(string name);
        IGenericCommand CreateCommand(GenericCommandType type, string sql, bool prepared);
        IGenericCommand CreateSqlStringCommand(string sql, bool prepared);
        IGenericReader ExecuteReader(string sql);
    }

    public interface IGenericCommand
    {
        void AppendInParameter(string name, Type type, object value);
        IGenericReader ExecuteReader();
        int ExecuteNonQuery();
    }

    public interface IGenericReader : IDisposable
    {
        bool Read();
        object this[string column] { get; }
        string GetString(string column);
    }

    public interface IGenericRecordset
    {
        bool EOF { get; }
        object this[string column] { get; }
        void MoveNext();
        void Close();
    }

    public class GenericDevice
    {
        public GenericDevice(string connectionString) { GenericConnection = new GenericConnection(connectionString); }
        public GenericConnection GenericConnection { get; }
    }

    /// <summary>
    /// One Npgsql connection. The project's Begin/Commit/Rollback drive the one transaction; the
    /// host's own writes (Run) join an open transaction and otherwise commit their own.
    /// </summary>
    public sealed class GenericConnection : IGenericConnection, IDisposable
    {
        readonly NpgsqlConnection connection;
        NpgsqlTransaction transaction;

        internal GenericConnection(string connectionString)
        {
            var builder = new NpgsqlConnectionStringBuilder(connectionString);
            if (string.IsNullOrEmpty(builder.SearchPath)) builder.SearchPath = "public,tsql";
            connection = new NpgsqlConnection(builder.ConnectionString);
            connection.Open();
        }

        public void BeginTransaction() { transaction = connection.BeginTransaction(); }
        public void CommitTransaction() { transaction?.Commit(); transaction = null; }
        public void RollbackTransaction() { transaction?.Rollback(); transaction = null; }
        public string GetParameterPlaceholder(string name) => "@" + name;
        public IGenericCommand CreateCommand(GenericCommandType type, string sql, bool prepared) => new GenericCommand(this, TSql.Rewrite(sql));
        public IGenericCommand CreateSqlStringCommand(string sql, bool prepared) => new GenericCommand(this, TSql.Rewrite(sql));
        public IGenericReader ExecuteReader(string sql) => CreateSqlStringCommand(sql, false).ExecuteReader();
        public void Dispose() { transaction?.Dispose(); connection.Dispose(); }

        internal NpgsqlCommand Npgsql(string sql) => new NpgsqlCommand(sql, connection, transaction);

        /// <summary>The host's own SQL (PostgreSQL), values bound as @p0, @p1, ...</summary>
        internal GenericCommand Sql(string sql, params object[] values)
        {
            var command = new GenericCommand(this, sql);
            for (int index = 0; index < values.Length; index++)
                command.AppendInParameter("p" + index.ToString(CultureInfo.InvariantCulture), values[index]?.GetType() ?? typeof(string), values[index]);
            return command;
        }
        internal object Scalar(string sql, params object[] values) { using (var reader = (GenericReader)Sql(sql, values).ExecuteReader()) return reader.Read() && !(reader[0] is DBNull) ? reader[0] : null; }
        internal int Execute(string sql, params object[] values) => Sql(sql, values).ExecuteNonQuery();
        /// <summary>All rows, read before anything else runs on the connection; columns by name in any case.</summary>
        internal List<Dictionary<string, object>> Rows(string sql, params object[] values) => GenericRecordset.Rows((GenericReader)Sql(sql, values).ExecuteReader());

        /// <summary>Runs a host write inside the caller's transaction, or in its own.</summary>
        internal T Run<T>(Func<T> write)
        {
            if (transaction != null) return write();
            BeginTransaction();
            try { T result = write(); CommitTransaction(); return result; }
            catch { RollbackTransaction(); throw; }
        }
    }

    public sealed class GenericCommand : IGenericCommand
    {
        static readonly Dictionary<Type, NpgsqlDbType> Types = new Dictionary<Type, NpgsqlDbType> {
            [typeof(short)] = NpgsqlDbType.Smallint, [typeof(int)] = NpgsqlDbType.Integer, [typeof(long)] = NpgsqlDbType.Bigint,
            [typeof(string)] = NpgsqlDbType.Text, [typeof(decimal)] = NpgsqlDbType.Numeric, [typeof(DateTime)] = NpgsqlDbType.Timestamp };
        readonly GenericConnection connection;
        readonly string sql;
        readonly List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();

        internal GenericCommand(GenericConnection connection, string sql) { this.connection = connection; this.sql = sql; }

        public void AppendInParameter(string name, Type type, object value)
        {
            if (value is DateTime date) value = DateTime.SpecifyKind(date, DateTimeKind.Unspecified);
            var parameter = new NpgsqlParameter { ParameterName = name, Value = value ?? DBNull.Value };
            NpgsqlDbType dbType;
            if (Types.TryGetValue(Nullable.GetUnderlyingType(type) ?? type, out dbType)) parameter.NpgsqlDbType = dbType;
            parameters.Add(parameter);
        }

        NpgsqlCommand Prepare()
        {
            var command = connection.Npgsql(sql);
            command.Parameters.AddRange(parameters.ToArray());
            return command;
        }

        public IGenericReader ExecuteReader() => new GenericReader(Prepare());
        public int ExecuteNonQuery() { using (var command = Prepare()) return command.ExecuteNonQuery(); }
    }

    /// <summary>Columns are found by name case-insensitively; NULL reads as DBNull.</summary>
    public sealed class GenericReader : IGenericReader
    {
        readonly NpgsqlCommand command;
        readonly NpgsqlDataReader reader;
        internal GenericReader(NpgsqlCommand command) { this.command = command; reader = command.ExecuteReader(); }
        public bool Read() => reader.Read();
        public object this[string column] => reader[column];
        public object this[int column] => reader.GetValue(column);
        public string GetString(string column) => reader.GetString(reader.GetOrdinal(column));
        public IEnumerable<string> Columns => Enumerable.Range(0, reader.FieldCount).Select(reader.GetName);
        public void Dispose() { reader.Dispose(); command.Dispose(); }
    }

    public sealed class GenericRecordset : IGenericRecordset
    {
        readonly List<Dictionary<string, object>> rows;
        int position;
        internal GenericRecordset(GenericReader reader) { rows = Rows(reader); }
        internal static List<Dictionary<string, object>> Rows(GenericReader reader)
        {
            var rows = new List<Dictionary<string, object>>();
            using (reader) while (reader.Read()) rows.Add(reader.Columns.ToDictionary(column => column, column => reader[column], StringComparer.OrdinalIgnoreCase));
            return rows;
        }
        internal int Count => rows.Count;
        public bool EOF => position >= rows.Count;
        public object this[string column] => rows[position][column];
        public void MoveNext() { position++; }
        public void Close() { position = rows.Count; }
    }

    /// <summary>
    /// T-SQL to PostgreSQL, on a copy with literals and comments masked: an EXEC batch becomes a
    /// function call, table hints are dropped, [name] is quoted, CONVERT becomes CAST, OUTER APPLY
    /// becomes LATERAL and a leading TOP becomes LIMIT.
    /// </summary>
    internal static class TSql
    {
        const string Hint = "(?:UPDLOCK|HOLDLOCK)";
        static readonly Regex Masked = new Regex(@"'(?:[^']|'')*'|""[^""]*""|--[^\n]*|/\*.*?\*/", RegexOptions.Singleline);
        static readonly Regex Batch = new Regex(@"^\s*DECLARE\s+@(\w+)\s+\w+\s*;\s*EXEC(?:UTE)?\s+@\1\s*=\s*([\w.]+)\s+(.*?)\s*;\s*SELECT\s+@\1\s+AS\s+(\w+)\s*;?\s*$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        static readonly Regex Hints = new Regex(@"\s*\bWITH\s*\(\s*" + Hint + @"(?:\s*,\s*" + Hint + @")*\s*\)", RegexOptions.IgnoreCase);
        static readonly Regex Top = new Regex(@"^\s*SELECT\s+TOP\s*\(\s*(\d+)\s*\)", RegexOptions.IgnoreCase);

        internal static string Rewrite(string sql)
        {
            var saved = new List<string>();
            string text = Masked.Replace(sql, match => { saved.Add(match.Value); return "\u0001" + (saved.Count - 1).ToString(CultureInfo.InvariantCulture) + "\u0002"; });
            Match batch = Batch.Match(text);
            if (batch.Success)
                text = "SELECT " + batch.Groups[2].Value + "(" + string.Join(", ", batch.Groups[3].Value.Split(',').Select(argument => {
                    Match named = Regex.Match(argument, @"^\s*@(\w+)\s*=\s*(.*?)\s*$", RegexOptions.Singleline);
                    return named.Groups[1].Value.ToLowerInvariant() + " => " + named.Groups[2].Value;
                })) + ") AS " + batch.Groups[4].Value;
            text = Hints.Replace(text, "");
            text = Regex.Replace(text, @"\[(\w+)\]", match => "\"" + match.Groups[1].Value.ToLowerInvariant() + "\"");
            text = Converts(text);
            text = OuterApply(text);
            Match top = Top.Match(text);
            if (top.Success)
                text = "SELECT" + text.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
            return Regex.Replace(text, "\u0001(\\d+)\u0002", match => saved[int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)]);
        }

        static int Close(string text, int open)
        {
            for (int depth = 0, index = open; index < text.Length; index++)
            {
                if (text[index] == '(') depth++;
                else if (text[index] == ')' && --depth == 0) return index;
            }
            throw new ArgumentException("Unausgeglichene Klammern im SQL-Text.");
        }

        static string Converts(string text)
        {
            var pattern = new Regex(@"\bCONVERT\s*\(", RegexOptions.IgnoreCase | RegexOptions.RightToLeft);
            for (Match match = pattern.Match(text); match.Success; match = pattern.Match(text))
            {
                int open = match.Index + match.Length - 1, close = Close(text, open), depth = 0, comma = open + 1;
                for (; comma < close && !(text[comma] == ',' && depth == 0); comma++) depth += text[comma] == '(' ? 1 : text[comma] == ')' ? -1 : 0;
                string type = PgType(text.Substring(open + 1, comma - open - 1).Trim());
                text = text.Substring(0, match.Index) + "CAST(" + text.Substring(comma + 1, close - comma - 1).Trim() + " AS " + type + ")" + text.Substring(close + 1);
            }
            return text;
        }

        /// <summary>The only target type in the project's SQL is nvarchar(n), which is varchar(n) here.</summary>
        static string PgType(string type) => Regex.Replace(type, @"^nvarchar\b", "varchar", RegexOptions.IgnoreCase);

        static string OuterApply(string text)
        {
            var pattern = new Regex(@"\bOUTER\s+APPLY\s*\(", RegexOptions.IgnoreCase);
            for (Match match = pattern.Match(text); match.Success; match = pattern.Match(text))
            {
                int close = Close(text, match.Index + match.Length - 1);
                Match alias = new Regex(@"\G\s*(?:AS\s+)?\w+", RegexOptions.IgnoreCase).Match(text, close + 1);
                int end = alias.Success ? alias.Index + alias.Length : close + 1;
                text = text.Substring(0, match.Index) + "LEFT JOIN LATERAL (" + text.Substring(match.Index + match.Length, end - match.Index - match.Length) + " ON TRUE" + text.Substring(end);
            }
            return text;
        }
    }
}
