/*
 * Produces the PDF of a completed sales document through Sage's reporting engine and caches it on
 * disk. Create renders when no fresh cached file exists, while GetItem only reports a status or
 * returns a cached file as Base64. Both go through AccessPdf, which checks the read privilege,
 * loads the document and holds a machine-wide named mutex per cache key. A render goes to a
 * temporary .part.pdf file, which is checked, compared against a reload of the document, and only
 * then moved into the cache. Listing, updates, deletes and Execute are refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Sagede.Core.Data;
using Sagede.OfficeLine.Data;
using Sagede.OfficeLine.Shared.RealTimeData;
using Sagede.OfficeLine.Wawi.BelegEngine;
using Sagede.OfficeLine.Wawi.Tools;
using Sagede.Shared.RealTimeData.Common;
using Sagede.Shared.RealTimeData.Common.Enumerations;

namespace IxlaNo.Documents
{
    /// <summary>Erzeugt das PDF eines Verkaufsbelegs über Sages Berichtsausgabe und stellt es bereit.</summary>
    public sealed class SalesPdfService : DataServiceBase
    {
        /// <summary>
        /// 8 MiB; matches the limit named in the error message below.
        /// </summary>
        const int MaxPdfBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Cache files older than this are stale, both for serving and for RemoveExpiredFiles.
        /// </summary>
        static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(60);
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        public override DataActionResult<DataContainer> Create(DataActionRequest<DataContainer> request)
        {
            object value;
            int id;
            // Passes only if BelID converts to a positive integer, e.g. "42" or its Base64 form;
            // "0", "-3", null and DBNull fail.
            if (request == null || request.Data == null || !request.Data.TryGetValue("BelID", out value) || value == null || value == DBNull.Value || !SageNumericKey.TryRead(Convert.ToString(value, Invariant), out id))
                return DataActionResult.ValidationFailed<DataContainer>("Eine positive BelID ist erforderlich.", null, null);
            // Creation is allowed, so a missing or stale cache leads to rendering unless the
            // request only validates.
            return AccessPdf(id, true, request.IsOnlyValidation);
        }

        public override DataActionResult<DataContainer> GetItem(DataActionRequest request)
        {
            int id;
            // GET never renders; it reports a status or returns a cached PDF.
            return request != null && SageNumericKey.TryRead(request.Key, out id) ? AccessPdf(id, false, false) : DataActionResult.NotFound<DataContainer>();
        }

        DataActionResult<DataContainer> AccessPdf(int id, bool create, bool validateOnly)
        {
            // The user name also goes into the cache key, so cached files are kept per user.
            string user = Mandant.Benutzer.Name;
            if (!Mandant.Security.ValidateUserPrivilegeRead("ediVKBelegerfassung.Sage.Wawi", "", user, Mandant.Id))
                return DataActionResult.Forbidden<DataContainer>("Die Sage-Leseberechtigung für Verkaufsbelege fehlt.");

            string database;
            string host;
            // Host and database name come from the live connection so the cache key separates
            // databases that share one profile folder.
            const string SqlSource = "SELECT DB_NAME() AS DB, CONVERT(nvarchar(128), SERVERPROPERTY('ServerName')) AS Host";
            var source = Mandant.MainDevice.GenericConnection.CreateSqlStringCommand(SqlSource, false);
            using (var reader = source.ExecuteReader())
            {
                if (!reader.Read()) throw new InvalidOperationException("Die Sage-Datenbank konnte nicht bestimmt werden.");
                database = reader.GetString("DB");
                host = reader.GetString("Host");
            }

            using (var beleg = new Beleg(Mandant, Erfassungsart.VKBelegerfassung, true))
            {
                // A failed load and a document not saved as completed both answer NotFound.
                if (!beleg.Load(id) || beleg.Speicherstatus != BelegSpeicherstatus.Abgeschlossen)
                    return DataActionResult.NotFound<DataContainer>();
                string sourceIdentity = beleg.Kennzeichen;
                string version = Version(beleg);
                string label = string.IsNullOrWhiteSpace(beleg.Bezeichnung) ? sourceIdentity : beleg.Bezeichnung.Trim();
                // Splitting on invalid file-name characters and joining with "_" replaces each
                // one, e.g. "A/B" becomes "A_B".
                string safeLabel = string.Join("_", label.Split(Path.GetInvalidFileNameChars()));
                string fileName = string.Format(Invariant, "{0}-{1}-{2}.pdf", safeLabel, beleg.Belegjahr, beleg.Belegnummer);

                // Validation stops here and touches no files.
                if (validateOnly) return Reply(id, fileName, "Validiert");

                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(local)) throw new InvalidOperationException("Das lokale Sage-Dienstprofil ist nicht verfügbar.");
                string directory = Path.Combine(local, "IxlaNo", "SalesPdf");
                // The row version is part of the key, so any save to the document leads to a new
                // cache file instead of reusing an outdated one.
                string cacheKey = CacheKey(host, database, Mandant.Id.ToString(Invariant), user, id.ToString(Invariant), sourceIdentity, version);
                string cache = Path.Combine(directory, cacheKey + ".pdf");
                // Cache file names without extension equal the key, so RemoveExpiredFiles locks
                // the same mutex name and never deletes an entry during its render.
                using (var gate = new Mutex(false, "Global\\IxlaNo.SalesPdf." + cacheKey))
                {
                    // Does not wait: a concurrent request for the same key gets "InBearbeitung".
                    if (!TryEnter(gate)) return Reply(id, fileName, "InBearbeitung");
                    try
                    {
                        // Freshness is measured from the last write time; POST answers without
                        // bytes, GET with the file contents.
                        if (File.Exists(cache) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cache) < CacheLifetime) return Reply(id, fileName, "Bereit", create ? null : File.ReadAllBytes(cache));
                        if (!create) return Reply(id, fileName, "NichtErzeugt");

                        Directory.CreateDirectory(directory);
                        // Stale files are cleaned up only on the rendering path.
                        RemoveExpiredFiles(directory);
                        // A random name with the .part.pdf suffix keeps unfinished output apart
                        // from cache entries.
                        string generated = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".part.pdf");
                        try
                        {
                            // The dataset string is the database name and client id joined by ";".
                            Render(database + ";" + Mandant.Id.ToString(Invariant), id, generated);
                            var generatedFile = new FileInfo(generated);
                            // Five bytes is the minimum because the "%PDF-" header is checked
                            // next.
                            if (!generatedFile.Exists || generatedFile.Length < 5 || generatedFile.Length > MaxPdfBytes) throw new InvalidOperationException("Sage hat kein PDF mit höchstens 8 MiB erzeugt.");
                            using (FileStream stream = File.OpenRead(generated))
                            {
                                if (stream.ReadByte() != '%' || stream.ReadByte() != 'P' || stream.ReadByte() != 'D' || stream.ReadByte() != 'F' || stream.ReadByte() != '-')
                                    throw new InvalidOperationException("Sage hat kein gültiges PDF erzeugt.");
                            }
                            using (var check = new Beleg(Mandant, Erfassungsart.VKBelegerfassung, true))
                            {
                                // If the document changed while rendering, the PDF may show an
                                // older state, so it is discarded and "Geaendert" returned.
                                if (!check.Load(id) || check.Kennzeichen != sourceIdentity || check.Speicherstatus != BelegSpeicherstatus.Abgeschlossen || Version(check) != version) return Reply(id, fileName, "Geaendert");
                            }
                            // File.Move fails when the target exists, so an outdated cache file is
                            // overwritten with File.Replace.
                            if (File.Exists(cache)) File.Replace(generated, cache, null);
                            else File.Move(generated, cache);
                            return Reply(id, fileName, "Bereit");
                        }
                        finally
                        {
                            // After a successful move the temporary file is gone and File.Delete
                            // does nothing; on errors or "Geaendert" it removes the leftover
                            // output.
                            File.Delete(generated);
                        }
                    }
                    finally { gate.ReleaseMutex(); }
                }
            }
        }

        /// <summary>Startet Sages Berichtsausgabe für diesen einzelnen Verkaufsbeleg.</summary>
        static void Render(string dataset, int id, string path)
        {
            var parameters = new NamedParameters();
            parameters.Add(new NamedParameter("BelegHandle", id));
            parameters.Add(new NamedParameter("Erfassungsart", (int)Erfassungsart.VKBelegerfassung));
            parameters.Add(new NamedParameter("FollowUpDontExecute", true));
            parameters.Add(new NamedParameter("SuppressNoDataMessage", true));
            parameters.Add(new NamedParameter("rpConnID", DataTypeSimple.Int));
            parameters.Add(new NamedParameter("VKDruckprozess", DataTypeSimple.Int));
            parameters.Add(new NamedParameter("$Export", "PDF"));
            parameters.Add(new NamedParameter("Variante", "Rechnung"));
            // Names the same report as key and key value and requests a direct export, not a
            // preview.
            var request = new ReportServiceRequest { Key = "rptVKRechnung.Sage.Wawi", KeyValue = "rptVKRechnung.Sage.Wawi", IsPreview = false, NamedParameters = parameters };
            // The reporting assembly is loaded from the folder of the assembly that defines Beleg;
            // GetType with true throws if a type is not found.
            string directory = Path.GetDirectoryName(typeof(Beleg).Assembly.Location);
            Assembly reporting = Assembly.LoadFrom(Path.Combine(directory, "Sagede.Shared.ReportingEngine.dll"));
            Type engineType = reporting.GetType("Sagede.Shared.ReportingEngine.ReportEngine", true);
            Type agentType = reporting.GetType("Sagede.Shared.ReportingEngine.ReportingUserAgent", true);
            object engine = Activator.CreateInstance(engineType, "Abf", "de-DE", Enum.Parse(agentType, "Wpf"));
            // Only the overload with exactly these parameter types is accepted.
            MethodInfo method = engineType.GetMethod("ExecuteReport", new Type[] { typeof(string), typeof(List<string>), typeof(ReportServiceRequest) });
            if (method == null) throw new NotSupportedException("Diese Sage-Installation stellt den nativen PDF-Dateiexport nicht bereit.");
            // The single-entry path list tells the engine where to write the file.
            method.Invoke(engine, new object[] { dataset, new List<string> { path }, request });
        }

        /// <summary>
        /// The row version as an invariant string serves both for the cache key and for the change
        /// check after rendering.
        /// </summary>
        static string Version(Beleg document) { return document.BelegRowVersion.ToString(Invariant); }

        static string CacheKey(params string[] values)
        {
            // BinaryWriter prefixes each string with its length, so ("ab","c") and ("a","bc") hash
            // differently.
            using (var raw = new MemoryStream())
            using (var writer = new BinaryWriter(raw, Encoding.UTF8, true))
            using (var sha = SHA256.Create())
            {
                writer.Write("sales-pdf-v1");
                foreach (string value in values) writer.Write(value);
                // Flushes before raw.ToArray so every written byte is hashed.
                writer.Flush();
                // Yields 64 uppercase hex characters, usable as a file name and inside a mutex
                // name.
                return BitConverter.ToString(sha.ComputeHash(raw.ToArray())).Replace("-", "");
            }
        }

        static bool TryEnter(Mutex gate)
        {
            // WaitOne(0) returns at once instead of blocking.
            try { return gate.WaitOne(0); }
            catch (AbandonedMutexException) { return true; }
        }

        static void RemoveExpiredFiles(string directory)
        {
            // The pattern also matches temporary .part.pdf files, which are handled first.
            foreach (string file in Directory.EnumerateFiles(directory, "*.pdf"))
            {
                try
                {
                    if (file.EndsWith(".part.pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        // Temporary files are deleted after a day without taking a mutex.
                        if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > TimeSpan.FromDays(1)) File.Delete(file);
                        continue;
                    }
                    // Skips fresh files before creating any mutex.
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) <= CacheLifetime) continue;
                    using (var gate = new Mutex(false, "Global\\IxlaNo.SalesPdf." + Path.GetFileNameWithoutExtension(file)))
                    {
                        if (!TryEnter(gate)) continue;
                        // Age is checked again under the mutex because a render may have replaced
                        // the file meanwhile.
                        try { if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > CacheLifetime) File.Delete(file); }
                        finally { gate.ReleaseMutex(); }
                    }
                }
                catch (IOException) {}
            }
        }

        /// <summary>Hängt das PDF eingebettet an, statt Pfaden zu trauen.</summary>
        static DataActionResult<DataContainer> Reply(int id, string fileName, string status, byte[] pdf = null)
        {
            // Every status, including InBearbeitung, NichtErzeugt and Geaendert, is a successful
            // result, so callers must read Status.
            var result = new DataContainer { KeyValue = id.ToString(Invariant) };
            result["BelID"] = id;
            result["Status"] = status;
            result["Dateiname"] = fileName;
            result["PdfBase64"] = pdf == null ? null : Convert.ToBase64String(pdf);
            return DataActionResult.Succeeded(result);
        }

        /// <summary>
        /// Listing answers NotFound; Update and Delete answer Forbidden.
        /// </summary>
        public override DataActionResult<DataContainerSet> GetList(DataActionRequest request) { return DataActionResult.NotFound<DataContainerSet>(); }

        public override DataActionResult<DataContainer> Update(DataActionRequest<DataContainer> request) { return DataActionResult.Forbidden<DataContainer>("Dieser Endpunkt akzeptiert GET und POST."); }

        public override DataActionResult Delete(DataActionRequest request) { return DataActionResult.Forbidden("Dieser Endpunkt akzeptiert GET und POST."); }

        public override DataServiceExecuteResponse Execute(DataServiceExecuteRequest request) { throw new NotSupportedException(); }
    }
}
