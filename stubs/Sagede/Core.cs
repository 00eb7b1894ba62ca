// Stand-in for the ERP host's API: data containers, requests, results, the service base and the
// data-source runner. Only the members the IxlaNo services call, plus what the host program needs
// to create a service and hand it a client.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Sagede.Core.Data;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Shared.RealTimeData;
using Sagede.Shared.RealTimeData.Common;

namespace Sagede.Core.Data
{
    /// <summary>Named values (case-sensitive names), child sets stored as values.</summary>
    public class DataContainer : Dictionary<string, object>
    {
        public DataContainer() : base(StringComparer.Ordinal) { }
        public string KeyValue { get; set; }
        public string VersionStamp { get; set; }
        /// <summary>An absent name reads as null.</summary>
        public new object this[string name]
        {
            get { object value; return TryGetValue(name, out value) ? value : null; }
            set { base[name] = value; }
        }
        public bool ContainsField(string name) => ContainsKey(name);
        /// <summary>Converts the stored value; an absent, null or DBNull value gives default(T).</summary>
        public T GetValue<T>(string name)
        {
            object value = this[name];
            if (value == null || value == DBNull.Value) return default(T);
            if (value is T typed) return typed;
            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target == typeof(string)) return (T)(object)Convert.ToString(value, CultureInfo.InvariantCulture);
            return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
        public T GetChild<T>(string name) where T : class => this[name] as T;
        public void SetChild(string name, DataContainerSet children) { base[name] = children; }
    }

    public class DataContainerSet : List<DataContainer> { }
}

namespace Sagede.Core.Tools
{
    public static class DateTimeHelper
    {
        /// <summary>The host's "no date" is DateTime.MinValue; everything from 1753 on is a date.</summary>
        public static bool IsValidDate(DateTime value) => value.Year >= 1753;
    }

    public sealed class CalendarWeekDIN1355
    {
        public int ToInt32 { get; private set; }
        public static CalendarWeekDIN1355 FromDate(DateTime date) => new CalendarWeekDIN1355 { ToInt32 = ISOWeek.GetWeekOfYear(date) };
    }
}

namespace Sagede.Shared.RealTimeData.Common
{
    /// <summary>Values are HTTP status codes.</summary>
    public enum DataActionResultStatus
    {
        Success = 200,
        ValidationFailed = 400,
        Forbidden = 403,
        NotFound = 404,
        Conflict = 409,
        Concurrency = 412
    }

    public enum DataActionResultMessageSeverity { Error, Critical }

    public class DataActionResultMessage
    {
        public string MessageCode { get; set; }
        public string Message { get; set; }
        public DataActionResultMessageSeverity Severity { get; set; }
    }

    public class DataActionResult
    {
        public DataActionResultStatus Status { get; set; }
        public List<DataActionResultMessage> Messages { get; } = new List<DataActionResultMessage>();
        /// <summary>The payload as object, for the host that prints it.</summary>
        public virtual object Value => null;

        public static DataActionResult<T> Succeeded<T>(T data) => new DataActionResult<T> { Status = DataActionResultStatus.Success, Data = data };
        public static DataActionResult Succeeded() => new DataActionResult { Status = DataActionResultStatus.Success };
        public static DataActionResult<T> NotFound<T>() => new DataActionResult<T> { Status = DataActionResultStatus.NotFound };
        public static DataActionResult<T> Forbidden<T>(string message) => With(new DataActionResult<T> { Status = DataActionResultStatus.Forbidden }, message);
        public static DataActionResult Forbidden(string message) => With(new DataActionResult { Status = DataActionResultStatus.Forbidden }, message);
        public static DataActionResult<T> ValidationFailed<T>(string message, string property = null, object value = null) =>
            With(new DataActionResult<T> { Status = DataActionResultStatus.ValidationFailed }, message);
        public static DataActionResult<T> Concurrency<T>(T data) => new DataActionResult<T> { Status = DataActionResultStatus.Concurrency, Data = data };

        static TResult With<TResult>(TResult result, string message) where TResult : DataActionResult
        {
            result.Messages.Add(new DataActionResultMessage { Message = message, Severity = DataActionResultMessageSeverity.Error });
            return result;
        }
    }

    public class DataActionResult<T> : DataActionResult
    {
        public T Data { get; set; }
        public override object Value => Data;
    }

    public class DataActionRequest
    {
        public string Key { get; set; }
        public string ResourceName { get; set; }
        public string VersionStamp { get; set; }
        public string Where { get; set; }
    }

    public class DataActionRequest<T> : DataActionRequest
    {
        public T Data { get; set; }
        public bool IsOnlyValidation { get; set; }
    }

    public class DataServiceExecuteRequest { }
    public class DataServiceExecuteResponse { }

    public class AppConfigRequest
    {
        public int FetchFactor { get; set; }
    }

    public class Row : DataContainer { }
    public class RowSet : DataContainerSet { }

    public class DataQueryResult
    {
        public RowSet Rows { get; set; }
    }

    public class NamedParameter
    {
        public NamedParameter(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }

    public class NamedParameters : List<NamedParameter> { }

    public class ReportServiceRequest
    {
        public string Key { get; set; }
        public string KeyValue { get; set; }
        public bool IsPreview { get; set; }
        public NamedParameters NamedParameters { get; set; }
    }
}

namespace Sagede.Shared.RealTimeData.Common.Enumerations
{
    public enum DataTypeSimple { Int }
}

namespace Sagede.OfficeLine.Shared.RealTimeData
{
    /// <summary>What the host knows about the call beside the request.</summary>
    public class DataServiceContext
    {
        public long? Count { get; set; }
        public Mandant Mandant { get; set; }
    }

    public abstract class DataServiceBase
    {
        public Mandant Mandant { get; set; }
        public DateTime ApplicationDate { get; set; }
        public int ApplicationYear { get; set; }
        public DataServiceContext Context { get; set; }

        public abstract DataActionResult<DataContainer> GetItem(DataActionRequest request);
        public abstract DataActionResult<DataContainerSet> GetList(DataActionRequest request);
        public abstract DataActionResult<DataContainer> Create(DataActionRequest<DataContainer> request);
        public abstract DataActionResult<DataContainer> Update(DataActionRequest<DataContainer> request);
        public abstract DataActionResult Delete(DataActionRequest request);
        public abstract DataServiceExecuteResponse Execute(DataServiceExecuteRequest request);
    }
}

namespace Sagede.OfficeLine.Shared
{
    public static class ArtikelMengen
    {
        /// <summary>Quantity times factor, rounded to the given decimals.</summary>
        public static decimal Transform(decimal menge, decimal faktor, bool runden, short nachkommastellen, int modus) =>
            Math.Round(menge * faktor, nachkommastellen, MidpointRounding.AwayFromZero);
    }
}

namespace Sagede.Shared.RealTimeData.Core
{
    /// <summary>
    /// Runs a data source: "dts&lt;Name&gt;.&lt;scope&gt;" reads the view dts&lt;Name&gt;, limited to the
    /// current client; the view names its columns in quotes, as the rows carry them. Where is a filter of conditions joined by AND, each
    /// "Field op value" with op one of = &lt;&gt; &lt; &gt; &lt;= &gt;= LIKE and value a number or a
    /// 'quoted' text, e.g. "Name1 LIKE 'M%' AND Kategorie = 41". Values are bound as parameters.
    /// </summary>
    public class RealTimeDataCore
    {
        static readonly Regex Condition = new Regex(@"^\s*(\w+)\s*(=|<>|<=|>=|<|>|LIKE)\s*('(?:[^']|'')*'|-?\d+(?:\.\d+)?)\s*$", RegexOptions.IgnoreCase);

        public DataQueryResult GetDataFromDataSource(string source, AppConfigRequest config, DataServiceContext context, string where)
        {
            string view = source.Split('.')[0];
            if (!Regex.IsMatch(view, @"^dts\w+$")) throw new ArgumentException("Unbekannte Datenquelle " + source);
            var connection = context.Mandant.MainDevice.GenericConnection;
            string sql = "SELECT * FROM " + view + " WHERE \"Mandant\" = @Mandant";
            var values = new List<object>();
            if (!string.IsNullOrWhiteSpace(where))
                foreach (string part in Regex.Split(where, @"\s+AND\s+", RegexOptions.IgnoreCase))
                {
                    Match match = Condition.Match(part);
                    if (!match.Success) throw new ArgumentException("Ungültiger Filter: " + part);
                    string text = match.Groups[3].Value;
                    values.Add(text.StartsWith("'") ? text.Substring(1, text.Length - 2).Replace("''", "'") : decimal.Parse(text, CultureInfo.InvariantCulture));
                    sql += " AND \"" + match.Groups[1].Value + "\"" + (text.StartsWith("'") ? "::text " : " ") + match.Groups[2].Value + " @W" + values.Count;
                }
            long limit = context.Count.GetValueOrDefault() > 0 ? context.Count.Value : config.FetchFactor;
            if (limit > 0) sql += " LIMIT @Limit";
            var command = connection.CreateSqlStringCommand(sql, false);
            command.AppendInParameter("Mandant", typeof(short), context.Mandant.Id);
            if (limit > 0) command.AppendInParameter("Limit", typeof(long), limit);
            for (int index = 0; index < values.Count; index++) command.AppendInParameter("W" + (index + 1), values[index].GetType(), values[index]);
            var rows = new RowSet();
            using (var reader = (Sagede.OfficeLine.Data.GenericReader)command.ExecuteReader())
                while (reader.Read())
                {
                    var row = new Row();
                    foreach (var column in reader.Columns) row[column] = reader[column];
                    rows.Add(row);
                }
            return new DataQueryResult { Rows = rows };
        }
    }
}
