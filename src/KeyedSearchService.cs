/*
 * Serves read-only search lists: the resource name picks one of five configured searches, that
 * search's real-time data source is queried with the request's filter, and each returned row gets
 * a composite key built from its key fields. Each key part is the Base64 of the field's
 * invariant-culture text, and the parts are joined with ';'. Item reads return not found, create,
 * update and delete are forbidden, and Execute throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sagede.Core.Data;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Security;
using Sagede.OfficeLine.Data;
using Sagede.Shared.RealTimeData.Common;
using Sagede.Shared.RealTimeData.Core;
using Sagede.OfficeLine.Shared.RealTimeData;

namespace IxlaNo {
    public sealed class KeyedSearchService : DataServiceBase {
        const string Scope = ".170163136.IxlaNo";
        /// <summary>
        /// Maps each resource name to its data source and key fields; the ordinal comparer makes
        /// lookups case-sensitive.
        /// </summary>
        static readonly Dictionary<string, Search> Searches = new Dictionary<string, Search>(StringComparer.Ordinal) {
            ["strArtikelsucheIxlaNo"] = new Search("dtsArtikelsucheUnabhaengig", "Artikelnummer", "AuspraegungID"),
            ["strAnsprechpartnersucheIxlaNo"] = new Search("dtsAnsprechpartnerUnabhaengig", "Nummer"),
            ["strLieferanschriftensucheIxlaNo"] = new Search("dtsLieferanschriften", "Adresse"),
            ["strPreislistensucheIxlaNo"] = new Search("dtsPreislistenstammUnabhaengig", "ID"),
            ["strRechnungsadresssucheIxlaNo"] = new Search("dtsRechnungsadressen", "Kto")
        };

        public override DataActionResult<DataContainerSet> GetList(DataActionRequest request) {
            Search search;
            // Only the segment before the first '.' is looked up, with case-sensitive matching, so
            // "strArtikelsucheIxlaNo.x" selects the article search.
            if (request == null || string.IsNullOrEmpty(request.ResourceName) || !Searches.TryGetValue(request.ResourceName.Split('.')[0], out search))
                return DataActionResult.NotFound<DataContainerSet>();
            AppConfigRequest configuredSearch = new AppConfigRequest();
            // When the context has no count or a count of zero, FetchFactor is set to 10;
            // otherwise the config request keeps its defaults.
            if (!Context.Count.HasValue || Context.Count.Value == 0L)
                configuredSearch.FetchFactor = 10;
            DataQueryResult result = new RealTimeDataCore().GetDataFromDataSource(search.Source, configuredSearch, Context, request.Where);
            RowSet rows = result == null ? null : result.Rows;
            // A missing result or row set gives a successful empty set rather than not found.
            if (rows == null)
                return DataActionResult.Succeeded(new DataContainerSet());
            foreach (Row row in rows)
                row.KeyValue = string.Join(";", search.KeyFields.Select(field => EncodeKeyPart(row[field])));
            return DataActionResult.Succeeded((DataContainerSet)rows);
        }
        internal static string EncodeKeyPart(object value) {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(text))
                throw new InvalidOperationException("Ein Schlüsselfeld des Suchtreffers ist leer.");
            // The Base64 alphabet has no ';', so the separator can never appear inside a part.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));
        }
        public override DataActionResult<DataContainer> GetItem(DataActionRequest request) { return DataActionResult.NotFound<DataContainer>(); }
        public override DataActionResult<DataContainer> Create(DataActionRequest<DataContainer> request) { return DataActionResult.Forbidden<DataContainer>("Dieser Endpunkt dient der Suche."); }
        public override DataActionResult<DataContainer> Update(DataActionRequest<DataContainer> request) { return DataActionResult.Forbidden<DataContainer>("Dieser Endpunkt dient der Suche."); }
        public override DataActionResult Delete(DataActionRequest request) { return DataActionResult.Forbidden("Dieser Endpunkt dient der Suche."); }
        public override DataServiceExecuteResponse Execute(DataServiceExecuteRequest request) { throw new NotSupportedException(); }

        /// <summary>
        /// Pairs a resolved data source name with the ordered fields that make up a row key.
        /// </summary>
        sealed class Search {
            public readonly string Source;
            public readonly string[] KeyFields;
            /// <summary>
            /// Example: "dtsRechnungsadressen" becomes
            /// "dtsRechnungsadressenIxlaNo.170163136.IxlaNo".
            /// </summary>
            public Search(string source, params string[] keyFields) { Source = source + "IxlaNo" + Scope; KeyFields = keyFields; }
        }
    }
}
