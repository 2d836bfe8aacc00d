// Stand-in for Microsoft.Reporting.WinForms (the RDLC renderer of ReportViewer), which no registry
// serves. Only the members that Global calls. It reads the field names from the report's .rdlc
// and writes them with the rows of the data source: "PDF" as a one-page PDF of text lines, any
// other format (Excel) as tab-separated text.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Reporting.WinForms
{
    public class ReportDataSource
    {
        public ReportDataSource(string name, IEnumerable value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public IEnumerable Value { get; set; }
    }

    public class LocalReport
    {
        public string ReportPath { get; set; }
        public List<ReportDataSource> DataSources { get; } = new List<ReportDataSource>();

        /// <summary>
        /// Unlike ReportViewer's LocalReport, this stub does not lay out the RDLC design, and it
        /// ignores each source's Name. It writes a header of DataField names, then one row per item
        /// of every source. Any format other than "PDF" gives tab-separated UTF-8 text rather than
        /// an Excel workbook.
        /// </summary>
        public byte[] Render(string format)
        {
            XDocument rdlc = XDocument.Load(ReportPath);
            List<string> fields = rdlc.Descendants().Where(e => e.Name.LocalName == "DataField").Select(e => e.Value).ToList();
            List<string> lines = new List<string> { string.Join("\t", fields) };
            foreach (ReportDataSource source in DataSources)
            {
                foreach (object row in source.Value)
                {
                    lines.Add(string.Join("\t", fields.Select(f => System.Convert.ToString(row.GetType().GetProperty(f).GetValue(row)))));
                }
            }
            if (format == "PDF")
            {
                return pdf(lines.Select(l => l.Replace("\t", " | ")).ToList());
            }
            return Encoding.UTF8.GetBytes(string.Join("\r\n", lines) + "\r\n");
        }

        private static byte[] pdf(List<string> lines)
        {
            StringBuilder text = new StringBuilder("BT /F1 8 Tf 11 TL 20 570 Td\n");
            foreach (string line in lines)
            {
                text.Append("(" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '\n");
            }
            text.Append("ET");
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 842 595] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream"
            };
            StringBuilder file = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(file.Length);
                file.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            int xref = file.Length;
            file.Append("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                file.Append(offset.ToString("D10") + " 00000 n \n");
            }
            file.Append("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return Encoding.GetEncoding("ISO-8859-1").GetBytes(file.ToString());
        }
    }
}
