/*
 * Turns a purchase register sheet into InvoiceRows, plus a message for each row it leaves out.
 * Read picks the CSV parser or ExcelDataReader by file extension; both give a table of rows of
 * cell objects for Parse. Parse looks in the top rows for a header row matching the Headers
 * patterns, which gives one column index per field. It then converts every later row, dropping
 * blank ones and recording why invalid ones were skipped. Text, Num and ToDate accept a DateTime,
 * double, string or null.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ExcelDataReader;
using Evraria.GstGuard.Core.Clients;

namespace Evraria.GstGuard.Core.Returns;

/// <summary>
/// Pairs the rows and skip messages from one register file with the file's names, the uploader and
/// the upload time, for one financial year.
/// </summary>
public sealed class RegisterUpload
{
    public string   Fy           { get; set; } = "";
    public string   OriginalName { get; set; } = "";
    public string   StoredName   { get; set; } = "";
    public string   UploadedBy   { get; set; } = "";
    public DateTime UploadedAtUtc{ get; set; }
    public List<InvoiceRow> Rows  { get; set; } = [];
    public List<string>     Skipped { get; set; } = [];
}

/// <summary>
/// Reads an Excel or CSV purchase register into InvoiceRows. Anyone's export format is
/// accepted; the columns are found from a fixed keyword list per field.
/// </summary>
public static class RegisterReader
{
    public static (List<InvoiceRow> Rows, List<string> Skipped) Read(string path)
    {
        var ext = Path.GetExtension(path);
        // Only a ".csv" extension, in any letter case, goes to the CSV parser; every other file
        // goes to ExcelDataReader.
        return Parse(ext.Equals(".csv", StringComparison.OrdinalIgnoreCase)
            ? ParseCsv(File.ReadAllText(path))
            : ReadExcel(path));
    }

    /// <summary>
    /// Cell text is lower-cased before matching, so the patterns need no IgnoreCase. Order matters:
    /// earlier keys claim a column first, so "Supplier GSTIN" goes to gstin, "Supplier Invoice No"
    /// to number and "Supplier Invoice Date" to date, and party takes another column.
    /// </summary>
    private static readonly (string Key, Regex Pat)[] Headers =
    [
        ("gstin",   new Regex(@"gstin|gst\s*no|gst\s*number|supplier\s*gst|party\s*gst")),
        ("number",  new Regex(@"invoice\s*(no|number|#)|bill\s*(no|number)|inv\.?\s*no|voucher\s*no|document\s*no|doc\s*no")),
        ("date",    new Regex(@"invoice\s*date|bill\s*date|inv\.?\s*date|doc(ument)?\s*date|^date$")),
        ("party",   new Regex(@"party|supplier|vendor|customer|name")),
        ("taxable", new Regex(@"taxable|assessable|value\s*before\s*tax")),
        ("igst",    new Regex(@"igst|integrated")),
        ("cgst",    new Regex(@"cgst|central")),
        ("sgst",    new Regex(@"sgst|utgst|state\s*(/\s*ut\s*)?tax|state\s*/\s*ut")),
        ("cess",    new Regex(@"cess")),
    ];

    public static (List<InvoiceRow> Rows, List<string> Skipped) Parse(List<List<object?>> table)
    {
        // Find the header row: first row in the top 15 that names GSTIN + invoice number.
        int headerIdx = -1; Dictionary<string,int>? map = null;
        for (int r = 0; r < Math.Min(15, table.Count); r++)
        {
            var cells = table[r].Select(c => Text(c).ToLowerInvariant()).ToList();
            var m = new Dictionary<string,int>();
            foreach (var (key, pat) in Headers)
            {
                var taken = new HashSet<int>(m.Values);
                // Each field takes the leftmost column its pattern matches that no earlier field
                // has claimed. With headers "Supplier GSTIN", "Supplier Name", "Invoice No", gstin
                // claims column 0 and number takes column 2. Party is blocked from column 0 and
                // lands on column 1.
                var i = Enumerable.Range(0, cells.Count)
                    .FirstOrDefault(j => cells[j].Length > 0 && pat.IsMatch(cells[j]) && !taken.Contains(j), -1);
                if (i >= 0) m[key] = i;
            }
            // A row counts as the header only if it has GSTIN, number and at least one of taxable,
            // IGST or CGST. Date, party, SGST and cess are optional.
            if (m.ContainsKey("gstin") && m.ContainsKey("number") && (m.ContainsKey("taxable") || m.ContainsKey("igst") || m.ContainsKey("cgst")))
            { headerIdx = r; map = m; break; }
        }
        if (map == null) throw new InvalidDataException(
            "Could not find the header row. The sheet needs columns for GSTIN, invoice number, invoice date, taxable value and IGST / CGST / SGST.");

        var rows = new List<InvoiceRow>(); var skipped = new List<string>();
        for (int r = headerIdx + 1; r < table.Count; r++)
        {
            var row = table[r];
            var gstinCell = Text(Cell(map, row, "gstin"));
            // When Gstin.Normalize gives null, the raw text upper-cased is kept and then checked
            // by IsValid.
            var gstin = Gstin.Normalize(gstinCell) ?? gstinCell.ToUpperInvariant();

            var party = Text(Cell(map, row, "party"));
            var number = Text(Cell(map, row, "number"));

            // The checks run in this order, so a row with no GSTIN is reported for that even when
            // its number is also missing. Only a row missing both passes silently.
            if (gstin.Length == 0 && number.Length == 0) continue;              // blank row
            if (gstin.Length == 0) { skipped.Add($"Row {r + 1}: no GSTIN (unregistered supplier)"); continue; }
            if (!Gstin.IsValid(gstin)) { skipped.Add($"Row {r + 1}: GSTIN {gstin} is not valid"); continue; }
            if (number.Length == 0) { skipped.Add($"Row {r + 1}: no invoice number"); continue; }

            // Party is cut to 200 characters and Number to 60. An unmapped or empty amount column
            // gives 0, an unreadable date gives null, and Period stays empty.
            rows.Add(new InvoiceRow
            {
                SourceRow = r + 1, Gstin = gstin, Party = Trunc(party, 200),
                Number = Trunc(number, 60), Date = ToDate(Cell(map, row, "date")),
                Taxable = Num(Cell(map, row, "taxable")), Igst = Num(Cell(map, row, "igst")),
                Cgst = Num(Cell(map, row, "cgst")), Sgst = Num(Cell(map, row, "sgst")), Cess = Num(Cell(map, row, "cess")),
            });
        }
        return (rows, skipped);
    }

    /// <summary>
    /// Gives null when the field had no header, or when the row is shorter than the column index,
    /// as a short CSV line can be.
    /// </summary>
    private static object? Cell(Dictionary<string,int> map, List<object?> row, string k) =>
        map.TryGetValue(k, out var i) && i < row.Count ? row[i] : null;

    // ---- file reading ---------------------------------------------------------

    private static List<List<object?>> ReadExcel(string path)
    {
        // ExcelDataReader needs the code-page encodings registered to read legacy .xls files.
        // FileShare.ReadWrite lets the open succeed while another program holds the file open for
        // writing.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        using var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = ExcelReaderFactory.CreateReader(fs);
        var rows = new List<List<object?>>();
        // Only the first worksheet is read, since the reader is never moved on to the next result.
        while (reader.Read())
        {
            var row = new List<object?>();
            for (int i = 0; i < reader.FieldCount; i++) row.Add(reader.GetValue(i));
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>Minimal RFC 4180 parser: quoted fields, doubled quotes, embedded newlines.</summary>
    public static List<List<object?>> ParseCsv(string s)
    {
        var rows = new List<List<object?>>();
        var row = new List<object?>(); var cell = new System.Text.StringBuilder();
        bool quoted = false;
        // Inside quotes, commas and newlines are plain text and a doubled quote is one quote, so
        // "a,""b""" yields the cell a,"b". Outside quotes, a quote opens quoting even in mid-cell,
        // a comma ends the cell and a newline ends the row.
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (quoted)
            {
                if (ch == '"' && i + 1 < s.Length && s[i + 1] == '"') { cell.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else cell.Append(ch);
            }
            else switch (ch)
            {
                case '"': quoted = true; break;
                case ',': row.Add(cell.ToString()); cell.Clear(); break;
                case '\n': row.Add(cell.ToString()); rows.Add(row); row = []; cell.Clear(); break;
                // Carriage returns outside quotes are dropped, so CRLF files split the same way as
                // LF ones.
                case '\r': break;
                case '\uFEFF': break;
                default: cell.Append(ch); break;
            }
        }
        // Flushes a last line that has no trailing newline. After a final newline both are empty,
        // so no blank row is added, and empty input gives an empty table.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }

    private static string Trunc(string s, int n) => s.Length > n ? s[..n] : s;

    /// <summary>
    /// A DateTime comes back as dd-MM-yyyy, which ToDate's first pattern reads again. A double uses
    /// the invariant culture, so 42.0 becomes "42".
    /// </summary>
    private static string Text(object? v) => v switch
    {
        null           => "",
        DateTime dt    => dt.ToString("dd-MM-yyyy"),
        double d       => d.ToString(CultureInfo.InvariantCulture),
        _              => v.ToString()!.Trim(),
    };

    private static decimal Num(object? v)
    {
        if (v is double d) return (decimal)d;
        // Rupee signs, commas and whitespace are stripped first, so "₹ 1,23,456.50" reads as
        // 123456.50.
        return decimal.TryParse(Regex.Replace(Text(v), @"[₹,\s]", ""),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0m;
    }

    internal static DateOnly? ToDate(object? v)
    {
        if (v is DateTime dt) return DateOnly.FromDateTime(dt);
        // ExcelDataReader hands back the date cell's underlying double when a number format
        // is not applied, so both a written date and the serial number have to be answered.
        if (v is double od && od is > 20000 and < 80000) return DateOnly.FromDateTime(DateTime.FromOADate(od));
        var s = Text(v);
        var m = Regex.Match(s, @"^(\d{1,2})[-/.](\d{1,2})[-/.](\d{2,4})$");   // dd-mm-yyyy, GST's own format
        if (m.Success)
        {
            // The day comes first, and a two-digit year counts as 2000 plus that number, so
            // "14.4.26" gives 14 April 2026. An impossible date such as 31-02-2026 ends in the
            // catch and gives null.
            int d = int.Parse(m.Groups[1].Value), mo = int.Parse(m.Groups[2].Value);
            int y = m.Groups[3].Value.Length == 2 ? 2000 + int.Parse(m.Groups[3].Value) : int.Parse(m.Groups[3].Value);
            try { return new DateOnly(y, mo, d); } catch (ArgumentOutOfRangeException) { return null; }
        }
        m = Regex.Match(s, @"^(\d{4})-(\d{2})-(\d{2})");                       // ISO exports: 2026-04-14T00:00:00
        // Only the leading yyyy-MM-dd is matched, so any time part after it is ignored.
        if (m.Success && DateOnly.TryParseExact(m.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var iso)) return iso;
        // A five-digit number is a spreadsheet serial date exported as text.
        if (Regex.IsMatch(s, @"^\d{5}$"))
            return DateOnly.FromDateTime(DateTime.FromOADate(double.Parse(s, CultureInfo.InvariantCulture)));
        return null;
    }
}
