using System.IO.Compression;
using System.Security;
using System.Text;
using OpenNodeDesk.Services;
using Xunit;

namespace OpenNodeDesk.Tests.Program;

public sealed class AssetExcelImportServiceTests
{
    private const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string PkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// The smallest workbook Excel readers accept: one sheet whose text cells are inline strings
    /// and whose numbers are plain values.
    /// </summary>
    private static MemoryStream Workbook(params object[][] rows)
    {
        var sheet = new StringBuilder($"<worksheet xmlns=\"{Main}\"><sheetData>");
        for (int r = 0; r < rows.Length; r++)
        {
            sheet.Append($"<row r=\"{r + 1}\">");
            for (int c = 0; c < rows[r].Length; c++)
            {
                // One letter per column, so this builder only handles rows of up to 26 cells.
                var at = $"{(char)('A' + c)}{r + 1}";
                // Strings become escaped inline strings, so the package needs no shared-strings
                // part. Anything else is written as a raw value.
                sheet.Append(rows[r][c] is string s
                    ? $"<c r=\"{at}\" t=\"inlineStr\"><is><t>{SecurityElement.Escape(s)}</t></is></c>"
                    : $"<c r=\"{at}\"><v>{rows[r][c]}</v></c>");
            }
            sheet.Append("</row>");
        }
        sheet.Append("</sheetData></worksheet>");

        // Each rId1 is scoped to its own .rels file: the package points to the workbook, and the
        // workbook points to the sheet.
        var parts = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] =
                "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>",
            ["_rels/.rels"] =
                $"<Relationships xmlns=\"{PkgRel}\"><Relationship Id=\"rId1\" Type=\"{Rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
            ["xl/workbook.xml"] =
                $"<workbook xmlns=\"{Main}\" xmlns:r=\"{Rel}\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
            ["xl/_rels/workbook.xml.rels"] =
                $"<Relationships xmlns=\"{PkgRel}\"><Relationship Id=\"rId1\" Type=\"{Rel}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
            ["xl/worksheets/sheet1.xml"] = sheet.ToString(),
        };

        var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after disposal writes the zip directory; without the
        // rewind below, the reader would start at the end.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, xml) in parts)
            {
                // Each writer is disposed before the next entry is created, because a zip in
                // Create mode allows only one open entry at a time.
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(xml);
            }
        }
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public void ImportsTheRowsOfAWorkbook()
    {
        // The port cell 22 must beat the 3389 in the address, and the expiry arrives as a number
        // cell.
        using var xlsx = Workbook(
            ["服务器名称", "服务器IP和端口", "到期时间", "端口"],
            ["web, east", "10.0.0.1:3389", 47514, 22],
            ["db", "10.0.0.2", "2031-02-01"]);

        var result = AssetExcelImportService.Import(xlsx);

        Assert.Empty(result.Errors);
        Assert.Equal(2, result.Assets.Count);
        var (web, db) = (result.Assets[0], result.Assets[1]);
        // The number cell 47514 is Excel's day number for 2030-01-31.
        Assert.Equal(("web, east", "10.0.0.1", 22, new DateOnly(2030, 1, 31)), (web.Name, web.Host, web.Port, web.ExpiresOn));
        // The second row is shorter than the header, so its missing port cell falls back to 3389.
        Assert.Equal(("db", "10.0.0.2", 3389, new DateOnly(2031, 2, 1)), (db.Name, db.Host, db.Port, db.ExpiresOn));
    }

    [Fact]
    public void AStreamThatIsNotAWorkbook_GivesOneErrorAndNoAssets()
    {
        using var notXlsx = new MemoryStream(Encoding.UTF8.GetBytes("Name,Host\nweb,10.0.0.1\n"));

        var result = AssetExcelImportService.Import(notXlsx);

        Assert.Empty(result.Assets);
        // Input that is not a workbook gives one error with line number 0 instead of throwing.
        Assert.Equal(0, Assert.Single(result.Errors).LineNumber);
    }
}
