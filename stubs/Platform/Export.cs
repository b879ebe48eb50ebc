// Stand-in of the learning platform's export library: writes a DataTable as a CSV file.
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Veldabex.Export.Helper;

namespace Veldabex.Export.Helper
{
    public enum ExportFormat
    {
        CSV
    }
}

namespace Veldabex.Export
{
    /// <summary>
    /// A written export: its file name and content.
    /// </summary>
    public interface IFileHandler
    {
        string FileName { get; set; }
        MemoryStream DataStream { get; }
    }

    public static class FileHandlerFactory
    {
        /// <summary>
        /// Writes the table with a header line of its column names, fields separated by ';'.
        /// </summary>
        public static IFileHandler GetObject(ExportFormat format, DataTable table, Encoding encoding)
        {
            CsvFileHandler handler = new CsvFileHandler();
            StreamWriter writer = new StreamWriter(handler.DataStream, encoding);
            writer.WriteLine(string.Join(";", table.Columns.Cast<DataColumn>().Select(c => Field(c.ColumnName))));
            foreach (DataRow row in table.Rows)
                writer.WriteLine(string.Join(";", row.ItemArray.Select(v => Field(Convert.ToString(v)))));
            writer.Flush();
            return handler;
        }

        /// <summary>
        /// Quotes a field that holds the separator, a quote or a line break.
        /// </summary>
        private static string Field(string value)
        {
            if (value.IndexOfAny(new[] { ';', '"', '\r', '\n' }) < 0)
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private class CsvFileHandler : IFileHandler
        {
            private readonly MemoryStream _stream = new MemoryStream();

            public string FileName { get; set; }

            public MemoryStream DataStream
            {
                get { return _stream; }
            }
        }
    }
}
