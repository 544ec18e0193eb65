// Stand-in for SAP Crystal Reports for .NET (CrystalDecisions.CrystalReports.Engine and CrystalDecisions.Shared), a commercial
// renderer that can't be had here; only the members ImpRPT calls. A report file (.rpt) is read as a text form: each line is
// one line of the document, with {?Nome} replaced by the value of the parameter Nome. Parameters and the database logon are
// kept; the export writes a one-page PDF (or plain text) of those lines at the given path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using CrystalDecisions.Shared;

namespace CrystalDecisions.Shared
{
    public enum ExportDestinationType { DiskFile }
    /// <summary>
    /// Crystal Reports' own ExportFormatType has many more formats, Excel and Word among them, but
    /// this stub has only these three. ExportToDisk here writes every format except
    /// PortableDocFormat as plain lines.
    /// </summary>
    public enum ExportFormatType { PortableDocFormat, Text, CharacterSeparatedValues }
    public enum CsvExportMode { Standard }
    public enum CsvExportSectionsOption { Export, ExportIsolated, DoNotExport }

    public interface IConnectionInfo
    {
        string ServerName { get; }
        string UserID { get; }
        string DatabaseName { get; }
        void SetConnection(string server, string database, string user, string password);
    }

    public class ExportOptions
    {
        public ExportDestinationType ExportDestinationType { get; set; }
        public ExportFormatType ExportFormatType { get; set; }
        public object ExportFormatOptions { get; set; }
        public object ExportDestinationOptions { get; set; }
    }

    public class CharacterSeparatedValuesFormatOptions
    {
        public string Delimiter { get; set; }
        public string SeparatorText { get; set; }
        public CsvExportMode ExportMode { get; set; }
        public CsvExportSectionsOption ReportSectionsOption { get; set; }
        public CsvExportSectionsOption GroupSectionsOption { get; set; }
    }

    public class DiskFileDestinationOptions
    {
        public string DiskFileName { get; set; }
    }
}

namespace CrystalDecisions.CrystalReports.Engine
{
    /// <summary>Connection of a report: the DSN, or the "Driver={...};Server=...;Port=...;" text, as the caller set it.</summary>
    public class ConnectionInfo : IConnectionInfo
    {
        public string ServerName { get; private set; }
        public string UserID { get; private set; }
        public string DatabaseName { get; private set; }
        public string Password { get; private set; }

        public void SetConnection(string server, string database, string user, string password)
        {
            ServerName = server; DatabaseName = database; UserID = user; Password = password;
        }
    }

    public class ReportDocument : IDisposable
    {
        private string[] form;
        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public List<IConnectionInfo> DataSourceConnections { get; } = new List<IConnectionInfo> { new ConnectionInfo() };
        /// <summary>
        /// This list stays empty because Load here never fills it, whereas Crystal Reports lists
        /// the subreports that the loaded report contains.
        /// </summary>
        public List<ReportDocument> Subreports { get; } = new List<ReportDocument>();
        /// <summary>The lines of the last export.</summary>
        public List<string> Rows { get; } = new List<string>();

        public void Load(string filename)
        {
            if (!File.Exists(filename))
                throw new FileNotFoundException("Load report failed: " + filename, filename);
            form = File.ReadAllLines(filename, Encoding.UTF8);
        }

        public void SetParameterValue(string name, object val)
        {
            Parameters[name] = val;
        }

        public void SetDatabaseLogon(string user, string password, string server, string database)
        {
            foreach (IConnectionInfo c in DataSourceConnections)
                c.SetConnection(server, database, user, password);
        }

        public void Export(ExportOptions options)
        {
            // ExportDestinationType and ExportFormatOptions are ignored here, so a
            // CharacterSeparatedValuesFormatOptions has no effect on the output, unlike in Crystal
            // Reports.
            ExportToDisk(options.ExportFormatType, ((DiskFileDestinationOptions)options.ExportDestinationOptions).DiskFileName);
        }

        public void ExportToDisk(ExportFormatType formatType, string fileName)
        {
            if (form == null)
                throw new InvalidOperationException("Report not loaded.");
            Rows.Clear();
            foreach (string linha in form)
                Rows.Add(Regex.Replace(linha, @"\{\?([^}]+)\}", m =>
                {
                    object v;
                    if (!Parameters.TryGetValue(m.Groups[1].Value, out v))
                        throw new InvalidOperationException("Missing parameter values: " + m.Groups[1].Value);
                    return Convert.ToString(v);
                }));
            if (formatType == ExportFormatType.PortableDocFormat)
                File.WriteAllBytes(fileName, Pdf(Rows));
            else
                File.WriteAllLines(fileName, Rows);
        }

        /// <summary>One A4 page, Helvetica 10, one text line per row (WinAnsi).</summary>
        private static byte[] Pdf(List<string> pLinhas)
        {
            StringBuilder texto = new StringBuilder("BT /F1 10 Tf 40 800 Td 14 TL");
            foreach (string l in pLinhas)
                texto.Append(" (").Append(l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") '");
            texto.Append(" ET");
            string[] objetos = {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + Encoding.GetEncoding(1252).GetByteCount(texto.ToString()) + " >>\nstream\n" + texto + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> posicoes = new List<int>();
            Encoding enc = Encoding.GetEncoding(1252);
            for (int i = 0; i < objetos.Length; i++)
            {
                posicoes.Add(enc.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objetos[i]).Append("\nendobj\n");
            }
            int xref = enc.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objetos.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int p in posicoes)
                pdf.Append(p.ToString("0000000000")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objetos.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return enc.GetBytes(pdf.ToString());
        }

        public void Close()
        {
            form = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
