/*
 * Reads a spreadsheet stream and turns it into comma-separated text: one line per non-blank row,
 * cells formatted and quoted as needed. That text then goes through the CSV importer, so header
 * matching, positional fallback and per-row errors all come from there. Error line numbers count
 * only the rows that were kept.
 */
using System.Data;
using System.Globalization;
using System.IO;
using ExcelDataReader;

namespace OpenNodeDesk.Services;

    public static class AssetExcelImportService
    {
        public static CsvImportResult Import(Stream stream)
        {
            // ExcelDataReader needs the code-page encodings to read legacy spreadsheet files. On
            // .NET these are not available until this provider is registered.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            var csv = new System.Text.StringBuilder();
            try
            {
                using var reader = ExcelReaderFactory.CreateReader(stream);
                // Rows are read from the first sheet. The loop moves on to the next sheet only
                // while nothing has been collected yet, so only the first sheet with content is
                // imported.
                do
                {
                    while (reader.Read())
                    {
                        var values = new string[reader.FieldCount];
                        bool hasContent = false;
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var cell = FormatCell(reader.GetValue(i));
                            if (!string.IsNullOrWhiteSpace(cell))
                            {
                                hasContent = true;
                            }
                            values[i] = Escape(cell);
                        }

                        // Rows where every cell is blank are left out, so the first row with
                        // content becomes the header.
                        if (hasContent)
                        {
                            csv.AppendLine(string.Join(",", values));
                        }
                    }
                }
                while (csv.Length <= 0 && reader.NextResult());
            }
            catch (Exception ex)
            {
                // An unreadable stream gives a single error with line number 0 and no rows parsed.
                return new CsvImportResult
                {
                    Errors = [new CsvImportError { LineNumber = 0, LineContent = "", Message = ex.Message }]
                };
            }

            return AssetCsvService.ImportCsv(csv.ToString());
        }

        /// <summary>
        /// For example, a numeric cell holding 3389 gives "3389", not "3389.0", so ports and IDs
        /// import as plain integers. Dates become ISO text, which the importer's date parsing
        /// accepts.
        /// </summary>
        private static string FormatCell(object? value)
        {
            return value switch
            {
                null => "",
                DateTime date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                double number when number == Math.Floor(number) => ((long)number).ToString(CultureInfo.InvariantCulture),
                double number => number.ToString(CultureInfo.InvariantCulture),
                bool boolean => boolean ? "1" : "0",
                _ => value.ToString() ?? ""
            };
        }

        /// <summary>
        /// Quotes a cell only when it contains a separator, a quote or a line break, doubling any
        /// inner quotes. No formula prefix is added, because this text goes straight to the
        /// importer.
        /// </summary>
        private static string Escape(string value)
        {
            if (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return value;
        }
    }
