/*
 * Builds an xlsx workbook: callers fill XlsxSheet objects with rows of styled text cells, then
 * XlsxWriter.Write zips them into a SpreadsheetML package using only LINQ to XML and ZipArchive.
 * Write emits the package parts one after another, and the part names, relationship ids and sheet
 * numbers it generates must agree across content types, relationships and workbook. Each sheet
 * becomes one worksheet part where every cell is an inline string, with optional frozen rows,
 * column widths, row heights, an auto-filter and merged ranges. A fixed stylesheet defines, by the
 * order of its cell formats, the style numbers the cells carry.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace BIMChecker.Core.Reports.Xlsx
{
    /// <summary>
    /// One cell: inline text and a style index into the writer's fixed cell formats
    /// (0 plain, 1 column header, 2 body, 3 title, 4 group divider, 5 label, 6 note).
    /// </summary>
    public sealed class XlsxCell
    {
        public XlsxCell(string text, int style) { Text = text; Style = style; }
        public string Text { get; }
        public int Style { get; }
    }

    /// <summary>
    /// Cells, merges and sizes are written exactly as given; Write does not adjust names or ranges.
    /// </summary>
    public sealed class XlsxSheet
    {
        public string Name { get; set; } = "Sheet1";
        /// <summary>
        /// Each array is one row, in order from row 1; arrays may differ in length, and a null
        /// entry is written with style 0.
        /// </summary>
        public List<XlsxCell[]> Rows { get; } = new List<XlsxCell[]>();
        /// <summary>A1-style ranges such as "A1:E1".</summary>
        public List<string> Merges { get; } = new List<string>();
        /// <summary>0-based row index to height in points.</summary>
        public Dictionary<int, double> RowHeights { get; } = new Dictionary<int, double>();
        /// <summary>
        /// Position j sets the width of column j + 1; columns past the list keep the default width.
        /// </summary>
        public List<double> ColumnWidths { get; } = new List<double>();
        /// <summary>Rows kept in view at the top; 0 freezes nothing.</summary>
        public int FreezeRows { get; set; }
        /// <summary>
        /// Written only when non-empty, as an A1-style range.
        /// </summary>
        public string AutoFilterRef { get; set; }

        /// <summary>
        /// Gives every value the same style, as for a header row with style 1.
        /// </summary>
        public XlsxCell[] AddRow(int style, IEnumerable<string> values)
            => AddRow(values.Select(v => new XlsxCell(v, style)).ToArray());

        /// <summary>
        /// Stores the given array itself and returns it, so the caller can still change its cells
        /// before Write.
        /// </summary>
        public XlsxCell[] AddRow(params XlsxCell[] cells) { Rows.Add(cells); return cells; }
    }

    /// <summary>
    /// Writes an xlsx package by hand with the framework alone: content types, relationships,
    /// core properties, workbook, styles and one inline-string worksheet part per sheet.
    /// </summary>
    public static class XlsxWriter
    {
        /// <summary>
        /// Main SpreadsheetML namespace for workbook, worksheet and style elements; Ct, Rel and R
        /// are the content-type, package-relationship and officeDocument-relationship namespaces, R
        /// giving the r:id on sheet entries.
        /// </summary>
        static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace Ct = "http://schemas.openxmlformats.org/package/2006/content-types";
        static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
        static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// Prefix of relationship type URIs; the appended word names the kind of target.
        /// </summary>
        const string OfficeRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";

        /// <summary>0 → A, 25 → Z, 26 → AA.</summary>
        public static string ColumnName(int zeroBasedIndex)
        {
            var name = "";
            // Bijective base 26 with no zero digit: for index 27, n = 28 gives 'B', then n = 1
            // gives 'A', so AB. A negative index gives an empty name.
            for (int n = zeroBasedIndex + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
            return name;
        }

        public static void Write(Stream output, IEnumerable<XlsxSheet> sheets, string title, string description)
        {
            // Enumerated once, so the count and per-sheet numbering agree in every part.
            var all = sheets.ToList();
            // leaveOpen keeps the caller's stream usable; the zip directory is written when the
            // archive is disposed at the end of the method, so the output is complete only after
            // Write returns.
            using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
            // Each part is one zip entry holding a UTF-8 XML document with a standalone
            // declaration.
            void Part(string name, XElement root) { using var stream = zip.CreateEntry(name).Open(); new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(stream); }
            XElement Override(string part, string type) => new XElement(Ct + "Override", new XAttribute("PartName", part), new XAttribute("ContentType", type));
            XElement Relation(string id, string type, string target) => new XElement(Rel + "Relationship", new XAttribute("Id", id), new XAttribute("Type", type), new XAttribute("Target", target));

            // .xml parts default to application/xml, so the workbook, styles, core properties and
            // each sheet part need an override with their specific type.
            Part("[Content_Types].xml", new XElement(Ct + "Types",
                new XElement(Ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                new XElement(Ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
                Override("/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"),
                Override("/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml"),
                Override("/docProps/core.xml", "application/vnd.openxmlformats-package.core-properties+xml"),
                all.Select((_, i) => Override("/xl/worksheets/sheet" + (i + 1) + ".xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"))));
            // Package root relationships: the workbook as the office document, and the core
            // properties that carry title and description.
            Part("_rels/.rels", new XElement(Rel + "Relationships",
                Relation("rId1", OfficeRel + "officeDocument", "xl/workbook.xml"),
                Relation("rId2", "http://schemas.openxmlformats.org/package/2006/relationships/metadata/core-properties", "docProps/core.xml")));
            XNamespace cp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties", dc = "http://purl.org/dc/elements/1.1/";
            Part("docProps/core.xml", new XElement(cp + "coreProperties", new XAttribute(XNamespace.Xmlns + "cp", cp), new XAttribute(XNamespace.Xmlns + "dc", dc),
                new XElement(dc + "title", ExcelReport.Safe(title)), new XElement(dc + "description", ExcelReport.Safe(description))));
            // Sheets take rId1..n, so styles comes after them.
            Part("xl/_rels/workbook.xml.rels", new XElement(Rel + "Relationships",
                all.Select((_, i) => Relation("rId" + (i + 1), OfficeRel + "worksheet", "worksheets/sheet" + (i + 1) + ".xml")),
                Relation("rId" + (all.Count + 1), OfficeRel + "styles", "styles.xml")));
            // Sheet i is numbered i + 1 and linked by rId(i + 1), the id the workbook
            // relationships gave its part; both lists must keep this numbering.
            Part("xl/workbook.xml", new XElement(S + "workbook", new XAttribute(XNamespace.Xmlns + "r", R),
                new XElement(S + "sheets", all.Select((sheet, i) => new XElement(S + "sheet", new XAttribute("name", sheet.Name), new XAttribute("sheetId", i + 1), new XAttribute(R + "id", "rId" + (i + 1)))))));
            Part("xl/styles.xml", Styles());
            // Written in list order, matching the sheet part names already declared.
            for (int i = 0; i < all.Count; i++) Part("xl/worksheets/sheet" + (i + 1) + ".xml", Sheet(all[i]));
        }

        /// <summary>
        /// Children are added in the order the SpreadsheetML schema fixes (sheetViews, cols,
        /// sheetData, autoFilter, mergeCells); a new element must go in at its schema position.
        /// </summary>
        static XElement Sheet(XlsxSheet sheet)
        {
            // Round-trip format with the invariant culture, so widths and heights always use a dot
            // as decimal separator.
            string Number(double v) => v.ToString("R", CultureInfo.InvariantCulture);
            var root = new XElement(S + "worksheet");
            var view = new XElement(S + "sheetView", new XAttribute("workbookViewId", "0"));
            // Freezing two rows gives ySplit 2 with A3 as the first scrolling cell.
            if (sheet.FreezeRows > 0)
                view.Add(new XElement(S + "pane", new XAttribute("ySplit", sheet.FreezeRows), new XAttribute("topLeftCell", "A" + (sheet.FreezeRows + 1)), new XAttribute("activePane", "bottomLeft"), new XAttribute("state", "frozen")));
            root.Add(new XElement(S + "sheetViews", view));
            if (sheet.ColumnWidths.Count > 0)
                root.Add(new XElement(S + "cols", sheet.ColumnWidths.Select((w, j) => new XElement(S + "col", new XAttribute("min", j + 1), new XAttribute("max", j + 1), new XAttribute("width", Number(w)), new XAttribute("customWidth", "1")))));
            root.Add(new XElement(S + "sheetData", sheet.Rows.Select((row, i) =>
            {
                var r = new XElement(S + "row", new XAttribute("r", i + 1));
                // RowHeights uses the same 0-based index i, while the written row number is i + 1.
                if (sheet.RowHeights.TryGetValue(i, out var height)) { r.Add(new XAttribute("ht", Number(height))); r.Add(new XAttribute("customHeight", "1")); }
                // Every cell is an inline string, so numbers are stored as text; row index 0 and
                // column index 2 give reference C1. Preserved spacing keeps leading and trailing
                // blanks.
                r.Add(row.Select((cell, j) => new XElement(S + "c", new XAttribute("r", ColumnName(j) + (i + 1)), new XAttribute("s", cell?.Style ?? 0), new XAttribute("t", "inlineStr"),
                    new XElement(S + "is", new XElement(S + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), ExcelReport.Safe(cell?.Text))))));
                return r;
            })));
            if (!string.IsNullOrEmpty(sheet.AutoFilterRef)) root.Add(new XElement(S + "autoFilter", new XAttribute("ref", sheet.AutoFilterRef)));
            if (sheet.Merges.Count > 0)
                root.Add(new XElement(S + "mergeCells", new XAttribute("count", sheet.Merges.Count), sheet.Merges.Select(m => new XElement(S + "mergeCell", new XAttribute("ref", m)))));
            return root;
        }

        /// <summary>The seven cell formats, by the style index the cells carry.</summary>
        static XElement Styles()
        {
            // Bold and italic elements are left out when false, as LINQ to XML skips null content;
            // every font uses the same face name.
            XElement Font(bool bold, bool italic, int size) => new XElement(S + "font", bold ? new XElement(S + "b") : null, italic ? new XElement(S + "i") : null, new XElement(S + "sz", new XAttribute("val", size)), new XElement(S + "name", new XAttribute("val", "Malgun Gothic")));
            XElement Fill(string pattern, string rgb = null) => new XElement(S + "fill", new XElement(S + "patternFill", new XAttribute("patternType", pattern), rgb == null ? null : new XElement(S + "fgColor", new XAttribute("rgb", rgb))));
            XElement Side(string name) => new XElement(S + name, new XAttribute("style", "thin"), new XElement(S + "color", new XAttribute("rgb", "FFBFBFBF")));
            // font, fill, border, wrap; the order gives the style index.
            var formats = new[] { (0, 0, 0, false), (1, 2, 1, true), (0, 0, 1, true), (2, 0, 0, false), (1, 3, 1, false), (1, 4, 1, true), (3, 0, 0, true) };
            // The count attributes are literals and must match the fonts, fills and borders
            // listed. The first two fills are the none and gray125 patterns the format reserves,
            // so custom fills start at index 2. Style 1, the column header, thus takes the bold
            // 10-point font, the first solid fill, the thin gray border and wrapping; every format
            // aligns to the top.
            return new XElement(S + "styleSheet",
                new XElement(S + "fonts", new XAttribute("count", 4), Font(false, false, 10), Font(true, false, 10), Font(true, false, 14), Font(false, true, 9)),
                new XElement(S + "fills", new XAttribute("count", 5), Fill("none"), Fill("gray125"), Fill("solid", "FFD9E1F2"), Fill("solid", "FFEDEDED"), Fill("solid", "FFF2F2F2")),
                new XElement(S + "borders", new XAttribute("count", 2), new XElement(S + "border"), new XElement(S + "border", Side("left"), Side("right"), Side("top"), Side("bottom"))),
                new XElement(S + "cellStyleXfs", new XAttribute("count", 1), new XElement(S + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", 0), new XAttribute("fillId", 0), new XAttribute("borderId", 0))),
                new XElement(S + "cellXfs", new XAttribute("count", formats.Length), formats.Select(f => new XElement(S + "xf",
                    new XAttribute("numFmtId", 0), new XAttribute("fontId", f.Item1), new XAttribute("fillId", f.Item2), new XAttribute("borderId", f.Item3), new XAttribute("xfId", 0),
                    new XAttribute("applyFont", 1), new XAttribute("applyFill", 1), new XAttribute("applyBorder", 1), new XAttribute("applyAlignment", 1),
                    new XElement(S + "alignment", new XAttribute("vertical", "top"), new XAttribute("wrapText", f.Item4 ? 1 : 0))))));
        }
    }
}
