/*
 * Reads, creates, updates and deletes single price list records in KHKPreislisten for the current
 * Mandant. Every write checks the user's privilege first and then runs inside Transaction. Rows
 * there are read with update and hold locks, so the checks on existence, version stamp, unique
 * name, links and references stay valid until commit. Save merges defaults, the stored row and the
 * request fields, passes them through Normalize, validates the links, and writes with SQL built
 * from Fields. Command turns {Name} tokens into provider parameters and always adds the Mandant
 * id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sagede.Core.Data;
using Sagede.OfficeLine.Engine;
using Sagede.OfficeLine.Shared.RealTimeData;
using Sagede.Shared.RealTimeData.Common;
namespace IxlaNo.NativePricing {
    public sealed class PriceListService:DataServiceBase {
        /// <summary>
        /// Columns that are read, returned and written; their order sets the column order of both
        /// INSERT and UPDATE. WSAktiv and Timestamp are read but never written.
        /// </summary>
        static readonly string[] Fields={"Bezeichnung","WKz","Listentyp","Aktiv","Basisliste","Aktionsliste","IstAktion","IstBruttopreis","IstRabattfaehig","DezimalstellenPreis","GueltigVon","GueltigBis","Memo"};
        const string Table="KHKPreislisten", Record="Mandant={Mandant} AND ID={ID}";
        /// <summary>
        /// A key that cannot be read becomes 0, which Read treats as missing, so the result is
        /// NotFound.
        /// </summary>
        public override DataActionResult<DataContainer> GetItem(DataActionRequest request){ return ReadResult(Key(request)); }
        public override DataActionResult<DataContainer> Create(DataActionRequest<DataContainer> request){ return Save(request,true); }
        public override DataActionResult<DataContainer> Update(DataActionRequest<DataContainer> request){ return Save(request,false); }
        public override DataActionResult Delete(DataActionRequest request){
            if(!CanWrite())return DataActionResult.Forbidden<DataContainer>("Die Sage-Berechtigung zur Preislistenpflege fehlt.");
            int id=Key(request);return Transaction(()=>{
                var row=Read(id,true);if(row==null)return DataActionResult.NotFound<DataContainer>();
                // On a stale stamp the current record is returned, so the client gets the new
                // VersionStamp to retry with.
                if(!VersionMatches(request,row))return DataActionResult.Concurrency(RecordData(id,row));
                // Online lists and lists still in use are never deleted, so no Basisliste,
                // Aktionsliste or Preisliste value is left pointing at a removed id.
                if(OnlineList(row)||Referenced(id))return Conflict();
                Command("DELETE FROM "+Table+" WHERE "+Record,Id(id)).ExecuteNonQuery();
                return DataActionResult.Succeeded<DataContainer>(null);
            });
        }
        DataActionResult<DataContainer> Save(DataActionRequest<DataContainer> request,bool insert){
            if(!CanWrite())return DataActionResult.Forbidden<DataContainer>("Die Sage-Berechtigung zur Preislistenpflege fehlt.");
            var input=request==null?null:request.Data;if(input==null)return Invalid("Ein Preislistenobjekt ist erforderlich.");
            int urlId=Key(request),id=0;object rawId;
            // A body ID is optional, and 0 means no explicit id; "12" gives 12, while "-3" or
            // "abc" are rejected.
            if(input.TryGetValue("ID",out rawId) && rawId!=null && rawId!=DBNull.Value && (!int.TryParse(Convert.ToString(rawId,CultureInfo.InvariantCulture),out id)||id<0))return Invalid("ID muss eine positive Ganzzahl sein.");
            // On update the request key selects the row; a body ID may be absent or 0, but any
            // other value must equal that key.
            if(!insert && (urlId<=0 || id!=0 && id!=urlId))return Invalid("ID muss zum SData-Schlüssel passen.");
            return Transaction(()=>{
                // An insert without an id takes NextId; the locked read then catches an existing
                // row with the chosen id.
                int target=insert?(id==0?NextId():id):urlId;var existing=Read(target,true);
                if(insert && existing!=null)return Conflict();if(!insert && existing==null)return DataActionResult.NotFound<DataContainer>();
                if(!insert && !VersionMatches(request,existing))return DataActionResult.Concurrency(RecordData(target,existing));
                // Online lists are never changed here; a new Listentyp of 2 or more cannot be
                // written either, because Normalize limits it to 0 or 1.
                if(existing!=null && OnlineList(existing))return Conflict();var values=Defaults();
                // Request fields override stored values, which override defaults, so an update
                // that omits a field keeps it. A null field becomes DBNull, which Normalize turns
                // into 0 for the two link fields and rejects for the name, the currency and the
                // flags.
                foreach(var field in Fields){if(existing!=null)values[field]=existing[field];object raw;if(input.TryGetValue(field,out raw))values[field]=raw??DBNull.Value;}
                string error=Normalize(values);if(error!=null)return Invalid(error);
                // Names are unique per Mandant; the own row is excluded, so saving it unchanged
                // passes.
                if(Exists("SELECT 1 FROM KHKPreislisten WITH (UPDLOCK,HOLDLOCK) WHERE Mandant={Mandant} AND Bezeichnung={Bezeichnung} AND ID<>{ID}",new Dictionary<string,object>{{"ID",target},{"Bezeichnung",values["Bezeichnung"]}}))return Conflict();
                foreach(var reference in new[]{"Basisliste","Aktionsliste"}){
                    int linked=(int)values[reference];if(linked==0)continue;var row=Read(linked,true);
                    // The two inequalities compare bool with bool: Basisliste must name a list
                    // with IstAktion 0, and Aktionsliste must name one with a nonzero IstAktion. A
                    // link also fails when it names the list itself, a missing row, or a list
                    // whose chain of links reaches the target.
                    if(linked==target||row==null||Convert.ToInt32(row["IstAktion"],CultureInfo.InvariantCulture)!=0!=(reference=="Aktionsliste")||LinksTo(linked,target))return Invalid("Basisliste oder Aktionsliste ist ungültig oder erzeugt eine zyklische Zuordnung.");
                }
                // Listentyp and IstAktion may change only while nothing refers to this list, since
                // referring lists were checked against the old IstAktion.
                if(existing!=null && ((Convert.ToInt32(existing["Listentyp"],CultureInfo.InvariantCulture)!=(int)values["Listentyp"] || Convert.ToInt32(existing["IstAktion"],CultureInfo.InvariantCulture)!=(int)values["IstAktion"]) && Referenced(target)))return Conflict();
                values["ID"]=target;string sql=insert
                    ? "INSERT INTO KHKPreislisten (Mandant,ID,"+string.Join(",",Fields)+") VALUES ({Mandant},{ID},"+string.Join(",",Fields.Select(f=>"{"+f+"}"))+")"
                    : "UPDATE KHKPreislisten SET "+string.Join(",",Fields.Select(field=>field+"={"+field+"}"))+" WHERE Mandant={Mandant} AND ID={ID}";
                // The record is read back after the write, so the response carries the new
                // Timestamp.
                Command(sql,values).ExecuteNonQuery();return ReadResult(target);
            });
        }
        /// <summary>
        /// Flags use 0 for off and -1 for on; on update every entry is overwritten from the stored
        /// row.
        /// </summary>
        static Dictionary<string,object> Defaults(){return new Dictionary<string,object>{{"Bezeichnung",""},{"WKz",""},{"Listentyp",0},{"Aktiv",-1},{"Basisliste",0},{"Aktionsliste",0},{"IstAktion",0},{"IstBruttopreis",0},{"IstRabattfaehig",-1},{"DezimalstellenPreis",255},{"GueltigVon",DBNull.Value},{"GueltigBis",DBNull.Value},{"Memo",DBNull.Value}};}
        /// <summary>
        /// Returns the first error message or null; on success it rewrites values in place as
        /// trimmed strings, ints and DateTimes, which the int casts in Save and the parameter types
        /// in Command rely on.
        /// </summary>
        static string Normalize(Dictionary<string,object> values){
            string name=Convert.ToString(values["Bezeichnung"],CultureInfo.InvariantCulture).Trim();
            string currency=Convert.ToString(values["WKz"],CultureInfo.InvariantCulture).Trim().ToUpperInvariant();
            // " eur " becomes "EUR" and passes, while "EU1" and "EURO" fail; the name length is
            // counted after trimming.
            if(name.Length<1||name.Length>20||currency.Length!=3||currency.Any(c=>c<'A'||c>'Z'))return "Bezeichnung mit bis zu 20 Zeichen und ein dreistelliger Währungscode sind erforderlich.";
            values["Bezeichnung"]=name;values["WKz"]=currency;
            foreach(string field in new[]{"Aktiv","IstAktion","IstBruttopreis","IstRabattfaehig","Listentyp","Basisliste","Aktionsliste","DezimalstellenPreis"}){
                if(field!="Listentyp"&&values[field]==DBNull.Value&&(field=="Basisliste"||field=="Aktionsliste"))values[field]=0;
                int parsed;if(!int.TryParse(Convert.ToString(values[field],CultureInfo.InvariantCulture),out parsed))return field+" muss eine Ganzzahl sein.";
                // Allowed values: Listentyp 0 to 1, links 0 or more, DezimalstellenPreis 0 to 255,
                // and each flag 0 or -1, so Aktiv "1" fails while "-1" passes.
                if(!((field=="Listentyp"?parsed>=0 && parsed<=1:field=="Basisliste"||field=="Aktionsliste"?parsed>=0:field=="DezimalstellenPreis"?parsed>=0 && parsed<=255:!((field=="Aktiv"||field.StartsWith("Ist",StringComparison.Ordinal))&&parsed!=0)||parsed==-1)))return "Ungültiger Wert für "+field+".";
                values[field]=parsed;
            }
            foreach(string field in new[]{"GueltigVon","GueltigBis"}){
                // Dates are parsed with the invariant culture and keep any kind marker; years
                // before 1753 are rejected.
                if(values[field]==DBNull.Value)continue;DateTime parsed;if(!DateTime.TryParse(Convert.ToString(values[field],CultureInfo.InvariantCulture),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out parsed)||parsed.Year<1753)return "Ungültiges Datum für "+field+".";values[field]=parsed;
            }
            // The order is checked only when both dates are set, and equal dates pass.
            return values["GueltigVon"] is DateTime && values["GueltigBis"] is DateTime && (DateTime)values["GueltigVon"]>(DateTime)values["GueltigBis"]?"GueltigBis muss am oder nach dem Datum GueltigVon liegen.":null;
        }
        /// <summary>
        /// A list counts as in use when a KHKKontokorrent row names it in Preisliste, or when
        /// another list uses it as Basisliste or Aktionsliste.
        /// </summary>
        bool Referenced(int id){ return Exists("SELECT 1 FROM KHKKontokorrent WITH (UPDLOCK,HOLDLOCK) WHERE Mandant={Mandant} AND Preisliste={ID} UNION ALL SELECT 1 FROM KHKPreislisten WITH (UPDLOCK,HOLDLOCK) WHERE Mandant={Mandant} AND ID<>{ID} AND (Basisliste={ID} OR Aktionsliste={ID})",Id(id)); }
        /// <summary>
        /// Breadth-first walk over the stored links, starting at reference. The seen set stops
        /// loops already in the data, and 0 ends a branch. With target 5 and reference 7 whose
        /// Basisliste is 5, it returns true.
        /// </summary>
        bool LinksTo(int reference,int target){var seen=new HashSet<int>();var queue=new Queue<int>();queue.Enqueue(reference);while(queue.Count>0){int id=queue.Dequeue();if(id==target)return true;if(id==0 || !seen.Add(id))continue;var row=Read(id,true);if(row!=null){queue.Enqueue(Convert.ToInt32(row["Basisliste"],CultureInfo.InvariantCulture));queue.Enqueue(Convert.ToInt32(row["Aktionsliste"],CultureInfo.InvariantCulture));}}return false;}
        /// <summary>
        /// With no rows for the Mandant the result is 1. The locks keep concurrent inserts from
        /// taking the same id, and checked makes an overflow throw, which rolls the transaction
        /// back.
        /// </summary>
        int NextId(){using(var reader=Command("SELECT COALESCE(MAX(ID),0) AS NextBase FROM KHKPreislisten WITH (UPDLOCK,HOLDLOCK) WHERE Mandant={Mandant}",new Dictionary<string,object>()).ExecuteReader()){reader.Read();return checked(Convert.ToInt32(reader["NextBase"],CultureInfo.InvariantCulture)+1);}}
        DataActionResult<DataContainer> ReadResult(int id){var row=Read(id,false);if(row==null)return DataActionResult.NotFound<DataContainer>();return DataActionResult.Succeeded(RecordData(id,row));}
        static DataContainer RecordData(int id,Dictionary<string,object> row){
            // The stamp is the Base64 form of the Timestamp bytes, which VersionMatches compares
            // later.
            var data=new DataContainer{KeyValue=id.ToString(CultureInfo.InvariantCulture),VersionStamp=VersionStamp(row)};
            data["ID"]=id;foreach(string field in Fields)data[field]=row[field];return data;
        }
        Dictionary<string,object> Read(int id,bool locked){
            if(id<=0)return null;
            // Transactions use the locked form, while ReadResult reads without locks.
            using(var row=Command("SELECT "+string.Join(",",Fields)+",WSAktiv,[Timestamp] FROM KHKPreislisten"+(locked?" WITH (UPDLOCK,HOLDLOCK)":"")+" WHERE Mandant={Mandant} AND ID={ID}",Id(id)).ExecuteReader()){
                if(!row.Read())return null;return Fields.Concat(new[]{"WSAktiv","Timestamp"}).ToDictionary(field=>field,field=>row[field]);
            }
        }
        static string VersionStamp(Dictionary<string,object> row){return Convert.ToBase64String((byte[])row["Timestamp"]);}
        static bool VersionMatches(DataActionRequest request,Dictionary<string,object> row){
            // An empty stamp or "*" skips the check; surrounding quotes are dropped and the
            // comparison is ordinal.
            var tag=request==null?null:request.VersionStamp;return string.IsNullOrEmpty(tag)||tag.Trim('"')=="*"||string.Equals(tag.Trim('"'),VersionStamp(row),StringComparison.Ordinal);
        }
        bool Exists(string sql,Dictionary<string,object> values){using(var reader=Command(sql,values).ExecuteReader())return reader.Read();}
        Sagede.OfficeLine.Data.IGenericCommand Command(string sql,Dictionary<string,object> fields){
            // Mandant is always added here, so a caller must not pass its own Mandant key, which
            // would make the initializer throw.
            var connection=Mandant.MainDevice.GenericConnection;var values=new Dictionary<string,object>(fields){{"Mandant",Mandant.Id}};
            foreach(string name in values.Keys)sql=sql.Replace("{"+name+"}",connection.GetParameterPlaceholder(name));
            var command=connection.CreateCommand(Sagede.OfficeLine.Data.GenericCommandType.Text,sql,false);
            // A DBNull value is typed DateTime for the Gueltig fields and string otherwise.
            foreach(var item in values)command.AppendInParameter(item.Key,item.Value==DBNull.Value?(item.Key.StartsWith("Gueltig",StringComparison.Ordinal)?typeof(DateTime):typeof(string)):item.Value.GetType(),item.Value);
            return command;
        }
        DataActionResult<DataContainer> Transaction(Func<DataActionResult<DataContainer>> action){
            var connection=Mandant.MainDevice.GenericConnection;connection.BeginTransaction();bool committed=false;
            // Only a successful result commits; any other result or an exception rolls back
            // everything done inside the action.
            try{var result=action();if(result.Status==DataActionResultStatus.Success){connection.CommitTransaction();committed=true;}return result;}
            finally{if(!committed)connection.RollbackTransaction();}
        }
        bool CanWrite(){return Mandant.Security.ValidateUserPrivilegeUpdate("ediPreislistenstamm.Sage.Wawi",string.Empty,Mandant.Benutzer.Name,Mandant.Id);}
        /// <summary>
        /// A Listentyp of 2 or more, or a nonzero WSAktiv, marks a list that Save and Delete refuse
        /// to change.
        /// </summary>
        static bool OnlineList(Dictionary<string,object> values){return Convert.ToInt32(values["Listentyp"],CultureInfo.InvariantCulture)>=2||Convert.ToInt32(values["WSAktiv"],CultureInfo.InvariantCulture)!=0;}
        static Dictionary<string,object> Id(int id){return new Dictionary<string,object>{{"ID",id}};}
        static int Key(DataActionRequest request){
            // The request key is tried first, then the KeyValue of a typed request's data, and
            // otherwise the result is 0.
            int id;if(request!=null && SageNumericKey.TryRead(request.Key,out id))return id;var typed=request as DataActionRequest<DataContainer>;return typed!=null && typed.Data!=null && SageNumericKey.TryRead(typed.Data.KeyValue,out id)?id:0;}
        static DataActionResult<DataContainer> Invalid(string message){return DataActionResult.ValidationFailed<DataContainer>(message,null,null);}
        static DataActionResult<DataContainer> Conflict(){return new DataActionResult<DataContainer>{Status=DataActionResultStatus.Conflict};}
        public override DataActionResult<DataContainerSet> GetList(DataActionRequest request){return DataActionResult.NotFound<DataContainerSet>();}
        public override DataServiceExecuteResponse Execute(DataServiceExecuteRequest request){throw new NotSupportedException();}
    }
}
