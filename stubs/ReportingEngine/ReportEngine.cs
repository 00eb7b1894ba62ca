// Stand-in for the ERP host's renderer (Sagede.Shared.ReportingEngine.dll), which the plug-in
// reaches only through reflection. ExecuteReport writes a small but real one-page PDF of the sales
// document named by the BelegHandle parameter: its kind, number, date, account, lines and totals,
// read from the host tables of the database the dataset names ("<database>;<client>"), on the
// server and role of IXLANO_DB.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Npgsql;
using Sagede.Shared.RealTimeData.Common;

namespace Sagede.Shared.ReportingEngine
{
    public enum ReportingUserAgent { Wpf }

    public class ReportEngine
    {
        static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

        public ReportEngine(string application, string culture, ReportingUserAgent agent) { }

        public void ExecuteReport(string dataset, List<string> paths, ReportServiceRequest request)
        {
            string[] parts = dataset.Split(';');
            int id = Convert.ToInt32(request.NamedParameters.First(parameter => parameter.Name == "BelegHandle").Value, CultureInfo.InvariantCulture);
            var builder = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("IXLANO_DB") ?? "Host=localhost;Port=5432;Username=ixlano;Password=ixlano") { Database = parts[0] };
            var text = new List<string>();
            using (var connection = new NpgsqlConnection(builder.ConnectionString))
            {
                connection.Open();
                using (var reader = Query(connection, @"SELECT A.Bezeichnung, B.Belegkennzeichen, B.Belegjahr, B.Belegnummer, B.Belegdatum, B.A0Konto, B.Nettobetrag, B.Bruttobetrag
                    FROM KHKVKBelege B JOIN KHKVKBelegarten A ON A.Kennzeichen=B.Belegkennzeichen WHERE B.Mandant=@m AND B.BelID=@id", parts[1], id))
                {
                    if (!reader.Read()) throw new InvalidOperationException("Beleg " + id + " nicht gefunden.");
                    text.Add(string.Format(German, "{0} {1}-{2}-{3:000000}", reader[0], reader[1], reader[2], reader[3]));
                    text.Add(string.Format(German, "Belegdatum {0:d}   Konto {1}", reader[4], reader[5]));
                    text.Add("");
                    text.Add(string.Format(German, "Netto {0:N2}   Brutto {1:N2}", reader[6], reader[7]));
                }
                using (var reader = Query(connection, "SELECT Artikelnummer, Bezeichnung1, Menge, Mengeneinheit, Einzelpreis, Gesamtpreis, PosType FROM KHKVKBelegePositionen WHERE Mandant=@m AND BelID=@id ORDER BY Position", parts[1], id))
                    for (int line = 3; reader.Read(); line++)
                        text.Insert(line, Convert.ToInt16(reader[6]) == 1
                            ? string.Format(German, "{0}  {1}  {2:0.##} {3} x {4:N2} = {5:N2}", reader[0], reader[1], reader[2], reader[3], reader[4], reader[5])
                            : Convert.ToString(reader[1], German));
            }
            File.WriteAllBytes(paths[0], Pdf(text));
        }

        static NpgsqlDataReader Query(NpgsqlConnection connection, string sql, string mandant, int id)
        {
            var command = new NpgsqlCommand(sql, connection);
            command.Parameters.AddWithValue("m", short.Parse(mandant, CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("id", id);
            return command.ExecuteReader();
        }

        /// <summary>One A4 page of Helvetica text lines (WinAnsi), with its cross-reference table.</summary>
        static byte[] Pdf(List<string> lines)
        {
            var content = new StringBuilder("BT /F1 11 Tf 50 790 Td 16 TL\n");
            foreach (string line in lines) content.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
            content.Append("ET");
            var objects = new[] {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Length " + Encoding.Latin1.GetByteCount(content.ToString()) + " >>\nstream\n" + content + "\nendstream" };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int index = 0; index < objects.Length; index++)
            {
                offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
                pdf.Append(index + 1).Append(" 0 obj\n").Append(objects[index]).Append("\nendobj\n");
            }
            int xref = Encoding.Latin1.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.Latin1.GetBytes(pdf.ToString());
        }
    }
}
