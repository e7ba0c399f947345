/*
 * Reads a TrueType (glyf-outline) font from bytes into a table map, metrics, advance widths and a
 * code point to glyph map, so a PDF writer can measure text and embed the font. The constructor
 * parses tables in a fixed order and throws on short data, CFF fonts, missing required tables or
 * no usable cmap. Subset walks the requested glyphs and their composite components and rebuilds a
 * smaller font with the same glyph numbering, using long loca offsets. It returns the original
 * bytes if anything fails. PdfColor formats RGB fill and stroke operators with PdfWriter.Number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace BIMChecker.Core.Reports.Pdf
{
    /// <summary>
    /// Fill emits the nonstroking "rg" operator and Stroke the stroking "RG" operator, each with
    /// the three components in 0–1.
    /// </summary>
    internal readonly struct PdfColor
    {
        public readonly double R, G, B;
        public PdfColor(double r, double g, double b) { R = r; G = g; B = b; }
        public string Fill() { return PdfWriter.Number(R) + " " + PdfWriter.Number(G) + " " + PdfWriter.Number(B) + " rg"; }
        public string Stroke() { return PdfWriter.Number(R) + " " + PdfWriter.Number(G) + " " + PdfWriter.Number(B) + " RG"; }

        /// <summary>
        /// Black here is a dark blue-gray (0.09, 0.15, 0.24), not 0 0 0.
        /// </summary>
        public static readonly PdfColor Black = new PdfColor(0.09, 0.15, 0.24);
        public static readonly PdfColor Gray = new PdfColor(0.45, 0.45, 0.45);
        public static readonly PdfColor Border = new PdfColor(0.60, 0.60, 0.60);
        public static readonly PdfColor HeaderFill = new PdfColor(0.93, 0.95, 0.97);
        public static readonly PdfColor Fail = new PdfColor(0.75, 0.10, 0.10);
        public static readonly PdfColor Warning = new PdfColor(0.80, 0.45, 0.00);
        public static readonly PdfColor Pass = new PdfColor(0.10, 0.50, 0.20);
    }
    /// <summary>TrueType(glyf) 글꼴을 읽어 PDF에 내장(subset)하기 위한 최소 파서. OpenType/CFF(OTTO)는 지원하지
    /// 않는다.</summary>
    internal sealed class TrueTypeFont
    {
        private readonly byte[] _data;
        /// <summary>
        /// Tag to (offset, length) in _data, with lengths clamped to the end of the data; compared
        /// ordinally because tags are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, (int offset, int length)> _tables = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
        /// <summary>
        /// Code point to glyph id. The first mapping stored for a code point wins, and glyph 0 is
        /// never stored.
        /// </summary>
        private readonly Dictionary<int, ushort> _cmap = new Dictionary<int, ushort>();
        /// <summary>
        /// One advance per hmtx longHorMetric entry, indexed by glyph id.
        /// </summary>
        private ushort[] _advance = Array.Empty<ushort>();

        public int UnitsPerEm { get; private set; } = 1000;
        public int NumGlyphs { get; private set; }
        public int Ascent { get; private set; }
        public int Descent { get; private set; }
        public int CapHeight { get; private set; }
        public int XMin { get; private set; }
        public int YMin { get; private set; }
        public int XMax { get; private set; }
        public int YMax { get; private set; }
        public string PostScriptName { get; private set; } = "EmbeddedTrueType";
        public int IndexToLocFormat { get; private set; }
        public int FsType { get; private set; }

        /// <summary>임베딩이 명시적으로 금지된 글꼴(fsType의 제한 비트만 검사).</summary>
        public bool IsEmbeddingRestricted { get { return (FsType & 0x000E) == 0x0002; } }
        /// <summary>
        /// fsType bit 8: the font must not be subsetted.
        /// </summary>
        public bool NoSubsetting { get { return (FsType & 0x0100) != 0; } }
        /// <summary>
        /// fsType bit 9: only bitmaps may be embedded.
        /// </summary>
        public bool BitmapEmbeddingOnly { get { return (FsType & 0x0200) != 0; } }

        /// <summary>원본 글꼴 바이트.</summary>
        public byte[] Data { get { return _data; } }

        public static TrueTypeFont Load(string path) { return new TrueTypeFont(File.ReadAllBytes(path)); }

        public TrueTypeFont(byte[] data)
        {
            _data = data ?? throw new ArgumentNullException(nameof(data));
            if (data.Length < 12) throw new InvalidDataException("TrueType 글꼴 파일이 너무 짧습니다.");
            int dir = 0;
            // A 'ttcf' collection header holds at byte 12 the offset of its first font's table
            // directory, which is the only face read.
            if (U32(0) == 0x74746366u) dir = (int)U32(12); // TrueType Collection → first face.
            uint tag = U32(dir);
            if (tag == 0x4F54544Fu) throw new InvalidDataException("CFF(OpenType/OTTO) 글꼴은 지원하지 않습니다. TrueType(glyf) 글꼴을 지정하십시오.");
            int numTables = U16(dir + 4);
            for (int i = 0; i < numTables; i++)
            {
                // Table records are 16 bytes each (tag, checksum, offset, length) after the
                // 12-byte directory header.
                int rec = dir + 12 + i * 16;
                if (rec + 16 > data.Length) break;
                string name = Encoding.ASCII.GetString(data, rec, 4);
                int offset = (int)U32(rec + 8);
                int length = (int)U32(rec + 12);
                // Records whose offset lies past the data are dropped; a length running past the
                // end is cut to what remains.
                if (offset >= 0 && offset <= data.Length)
                {
                    if (length < 0 || offset + length > data.Length) length = data.Length - offset;
                    _tables[name] = (offset, length);
                }
            }
            // Every table that the parsers and Subset index directly must be present, or
            // construction fails here.
            foreach (var required in new[] { "head", "hhea", "hmtx", "maxp", "cmap", "loca", "glyf" })
                if (!_tables.ContainsKey(required)) throw new InvalidDataException("TrueType 글꼴에 " + required + " 테이블이 없습니다.");
            // Order matters: ParseOs2 derives its default CapHeight from the Ascent that ParseHhea
            // sets, and ParseCmap throws last if no mapping was found.
            ParseHead(); ParseHhea(); ParseMaxp(); ParseOs2(); ParseName(); ParseCmap();
        }

        public bool HasTable(string tag) { return _tables.ContainsKey(tag); }

        /// <summary>
        /// Returns a copy, so callers may patch it without touching _data; an absent tag throws
        /// KeyNotFoundException.
        /// </summary>
        public byte[] TableBytes(string tag)
        {
            var (offset, length) = _tables[tag];
            var t = new byte[length];
            Buffer.BlockCopy(_data, offset, t, 0, length);
            return t;
        }

        /// <summary>
        /// Unmapped code points return glyph 0 (.notdef).
        /// </summary>
        public ushort GlyphId(int codepoint)
        {
            return _cmap.TryGetValue(codepoint, out var g) ? g : (ushort)0;
        }

        /// <summary>
        /// With no metrics it assumes half an em; glyph ids past the last hmtx entry reuse the last
        /// advance, as TrueType does for monospaced tails.
        /// </summary>
        public int AdvanceWidth(ushort glyph)
        {
            if (_advance.Length == 0) return UnitsPerEm / 2;
            if (glyph >= _advance.Length) return _advance[_advance.Length - 1];
            return _advance[glyph];
        }

        /// <summary>
        /// Scales to PDF's 1000-unit glyph space: with UnitsPerEm 2048, an advance of 1024 becomes
        /// 500.
        /// </summary>
        public int ToPdfUnits(int fontUnits) { return (int)Math.Round(fontUnits * 1000.0 / UnitsPerEm); }

        private void ParseHead()
        {
            int o = _tables["head"].offset;
            // unitsPerEm is at byte 18 of head; zero falls back to 1000 so later divisions stay
            // valid.
            UnitsPerEm = U16(o + 18);
            if (UnitsPerEm <= 0) UnitsPerEm = 1000;
            XMin = S16(o + 36); YMin = S16(o + 38); XMax = S16(o + 40); YMax = S16(o + 42);
            // 0 means loca holds 16-bit offsets divided by two; any other value is read as 32-bit
            // offsets.
            IndexToLocFormat = S16(o + 50);
        }

        private void ParseHhea()
        {
            int o = _tables["hhea"].offset;
            Ascent = S16(o + 4);
            Descent = S16(o + 6); // negative in source fonts
            // numberOfHMetrics tells how many glyphs have their own advance in hmtx.
            int numberOfHMetrics = U16(o + 34);
            int hmtx = _tables["hmtx"].offset;
            int len = _tables["hmtx"].length;
            var widths = new List<ushort>(numberOfHMetrics);
            // Each longHorMetric is 4 bytes (advance, then left side bearing); reading stops early
            // if hmtx is shorter than declared.
            for (int i = 0; i < numberOfHMetrics && i * 4 + 2 <= len; i++) widths.Add((ushort)U16(hmtx + i * 4));
            _advance = widths.ToArray();
        }

        private void ParseMaxp() { NumGlyphs = U16(_tables["maxp"].offset + 4); }

        private void ParseOs2()
        {
            // Fallback when OS/2 has no usable cap height: 70% of the ascent, so Ascent 800 gives
            // 560.
            CapHeight = (int)Math.Round(Ascent * 0.7);
            if (!_tables.TryGetValue("OS/2", out var os)) return;
            int version = U16(os.offset);
            // fsType = usWeightClass(+4), usWidthClass(+6), fsType(+8) in every OS/2 version.
            if (os.length >= 10) FsType = U16(os.offset + 8);
            // sCapHeight sits at byte 88 and exists only from OS/2 version 2; zero or negative
            // values keep the fallback.
            if (version >= 2 && os.length >= 90)
            {
                int cap = S16(os.offset + 88);
                if (cap > 0) CapHeight = cap;
            }
        }

        /// <summary>
        /// Reads name id 6 (PostScript name). A Windows (platform 3) record replaces any earlier
        /// one and ends the search; otherwise the first id-6 record found is kept.
        /// </summary>
        private void ParseName()
        {
            if (!_tables.TryGetValue("name", out var name)) return;
            int count = U16(name.offset + 2);
            int stringOffset = U16(name.offset + 4);
            string postScript = null;
            for (int i = 0; i < count; i++)
            {
                int rec = name.offset + 6 + i * 12;
                if (rec + 12 > _data.Length) break;
                int platform = U16(rec);
                int nameId = U16(rec + 6);
                int length = U16(rec + 8);
                int offset = U16(rec + 10);
                if (nameId != 6) continue;
                int at = name.offset + stringOffset + offset;
                if (at + length > _data.Length) continue;
                // Unicode and Windows names are UTF-16BE; other platforms are read as ASCII.
                string value = platform == 3 || platform == 0
                    ? Encoding.BigEndianUnicode.GetString(_data, at, length)
                    : Encoding.ASCII.GetString(_data, at, length);
                if (postScript == null || platform == 3) postScript = value;
                if (platform == 3) break;
            }
            if (postScript == null) return;
            var sb = new StringBuilder();
            // Only ASCII letters, digits, '-' and '_' survive; if none do, the default
            // "EmbeddedTrueType" stays.
            foreach (char c in postScript)
                if (c < 0x7F && (char.IsLetterOrDigit(c) || c == '-' || c == '_')) sb.Append(c);
            if (sb.Length > 0) PostScriptName = sb.ToString();
        }

        /// <summary>
        /// Chooses one format 4 and one format 12 subtable. Windows records (3,1) and (3,10)
        /// override any Unicode-platform (0) pick, and platform 0 is used only when nothing was
        /// picked yet.
        /// </summary>
        private void ParseCmap()
        {
            int c = _tables["cmap"].offset;
            int count = U16(c + 2);
            int fmt4 = -1, fmt12 = -1;
            for (int i = 0; i < count; i++)
            {
                int rec = c + 4 + i * 8;
                int platform = U16(rec);
                int encoding = U16(rec + 2);
                int offset = c + (int)U32(rec + 4);
                if (offset < 0 || offset + 4 > _data.Length) continue;
                int format = U16(offset);
                if (format == 4 && ((platform == 3 && encoding == 1) || (platform == 0 && fmt4 < 0))) fmt4 = offset;
                if (format == 12 && ((platform == 3 && encoding == 10) || (platform == 0 && fmt12 < 0))) fmt12 = offset;
            }
            // Format 4 is read first, so its mappings win where both subtables cover the same code
            // point.
            if (fmt4 >= 0) ParseFormat4(fmt4);
            if (fmt12 >= 0) ParseFormat12(fmt12);
            if (_cmap.Count == 0) throw new InvalidDataException("지원하는 cmap 하위 테이블(format 4/12)이 없습니다.");
        }

        private void ParseFormat4(int sub)
        {
            // segCountX2 is at +6; endCode starts at +14, and the 2-byte reservedPad explains the
            // extra +2 before startCode.
            int segCount = U16(sub + 6) / 2;
            int endCode = sub + 14;
            int startCode = endCode + segCount * 2 + 2;
            int delta = startCode + segCount * 2;
            int rangeOff = delta + segCount * 2;
            for (int i = 0; i < segCount; i++)
            {
                int start = U16(startCode + i * 2);
                int end = U16(endCode + i * 2);
                int d = U16(delta + i * 2);
                int ro = U16(rangeOff + i * 2);
                if (end < start) continue;
                // 0xFFFF, the terminating segment's code, is never mapped.
                for (int code = start; code <= end && code != 0xFFFF; code++)
                {
                    int glyph;
                    // idDelta addition wraps at 65536: code 0x41 with delta 0xFFE3 (-29) gives (65
                    // + 65507) & 0xFFFF = 0x24.
                    if (ro == 0) glyph = (code + d) & 0xFFFF;
                    else
                    {
                        // idRangeOffset counts bytes from its own array slot, so the glyph index
                        // array entry is found relative to rangeOff + i * 2.
                        int at = rangeOff + i * 2 + ro + (code - start) * 2;
                        if (at + 2 > _data.Length) continue;
                        glyph = U16(at);
                        if (glyph != 0) glyph = (glyph + d) & 0xFFFF;
                    }
                    if (glyph != 0 && !_cmap.ContainsKey(code)) _cmap[code] = (ushort)glyph;
                }
            }
        }

        private void ParseFormat12(int sub)
        {
            // nGroups is at +12 and the 12-byte groups (start, end, start glyph) follow at +16.
            uint groups = U32(sub + 12);
            for (uint i = 0; i < groups; i++)
            {
                int at = sub + 16 + (int)i * 12;
                if (at + 12 > _data.Length) break;
                uint start = U32(at), end = U32(at + 4), glyph = U32(at + 8);
                // Groups spanning more than 0x20000 codes are skipped to bound the loop.
                if (end < start || end - start > 0x20000) continue;
                for (uint code = start; code <= end; code++)
                {
                    uint gid = glyph + (code - start);
                    // Glyph ids above 0xFFFF and code points past U+10FFFF are dropped, since
                    // neither fits the types used.
                    if (gid == 0 || gid > 0xFFFF || code > 0x10FFFF) continue;
                    if (!_cmap.ContainsKey((int)code)) _cmap[(int)code] = (ushort)gid;
                }
            }
        }

        /// <summary>Builds a subset with only the given glyphs (plus .notdef and their components).
        /// Returns the original font when a valid subset cannot be produced.</summary>
        public byte[] Subset(IEnumerable<ushort> usedGlyphs)
        {
            // Any exception during subsetting, including reads past the data, yields the full font
            // bytes instead.
            try { return BuildSubset(usedGlyphs); }
            catch (Exception) { return _data; }
        }

        private byte[] BuildSubset(IEnumerable<ushort> usedGlyphs)
        {
            var (locaOffset, locaLength) = _tables["loca"];
            // Short-format loca stores offsets divided by two, so they are doubled here.
            int Loca(int index)
            {
                return IndexToLocFormat == 0
                    ? U16(locaOffset + index * 2) * 2
                    : (int)U32(locaOffset + index * 4);
            }
            var (glyfOffset, glyfLength) = _tables["glyf"];
            // usable is the count of loca entries actually read, one more than the glyphs kept:
            // NumGlyphs 100 with a full long loca gives 101.
            int usable = Math.Min(NumGlyphs + 1, locaLength / (IndexToLocFormat == 0 ? 2 : 4));
            if (usable < 2) throw new InvalidDataException("loca 테이블 오류");
            var keep = new HashSet<ushort> { 0 };
            var stack = new Stack<ushort>();
            // Glyph ids outside the font are ignored; keep.Add returning false stops duplicates
            // from being pushed twice.
            foreach (ushort g in usedGlyphs) if (g < usable - 1 && keep.Add(g)) stack.Push(g);
            // Glyph 0 is already in keep, so it is pushed here directly so that its components are
            // walked too.
            stack.Push(0);
            while (stack.Count > 0)
            {
                ushort gid = stack.Pop();
                int start = Loca(gid), end = Loca(gid + 1);
                // Empty glyphs (equal offsets) and ranges past glyf have no outline data to scan.
                if (end <= start || end > glyfLength) continue;
                int at = glyfOffset + start;
                short contours = S16(at);
                // A negative contour count marks a composite glyph, whose components must be kept
                // as well.
                if (contours < 0)
                {
                    // Skips the 10-byte glyph header (contour count and bounding box) to reach the
                    // first component record.
                    int p = at + 10;
                    ushort flags;
                    do
                    {
                        flags = (ushort)U16(p);
                        ushort component = (ushort)U16(p + 2);
                        if (component < usable - 1 && keep.Add(component)) stack.Push(component);
                        // Skips flags and glyph index, then arguments that are 4 bytes when
                        // ARG_1_AND_2_ARE_WORDS is set and 2 otherwise.
                        p += 4;
                        p += (flags & 0x0001) != 0 ? 4 : 2;
                        // Transform size depends on the flags: one scale (2 bytes), x and y scales
                        // (4) or a 2x2 matrix (8).
                        if ((flags & 0x0008) != 0) p += 2;
                        else if ((flags & 0x0040) != 0) p += 4;
                        else if ((flags & 0x0080) != 0) p += 8;
                    } while ((flags & 0x0020) != 0);
                }
            }
            var glyf = new MemoryStream();
            var newLoca = new byte[(usable) * 4];
            for (int gid = 0; gid < usable - 1; gid++)
            {
                // Every glyph keeps its id; dropped glyphs get an offset equal to the next one, so
                // they become empty and ids stay unchanged.
                WriteU32(newLoca, gid * 4, (uint)glyf.Length);
                if (!keep.Contains((ushort)gid)) continue;
                int start = Loca(gid), end = Loca(gid + 1);
                if (end <= start || end > glyfLength) continue;
                glyf.Write(_data, glyfOffset + start, end - start);
                while (glyf.Length % 4 != 0) glyf.WriteByte(0);
            }
            // The closing entry marks the end of the last glyph's data.
            WriteU32(newLoca, (usable - 1) * 4, (uint)glyf.Length);
            // Patch head.indexToLocFormat to long (32-bit offsets).
            var head = TableBytes("head");
            // The rebuilt loca uses 32-bit offsets, so indexToLocFormat at byte 50 becomes 1.
            head[50] = 0; head[51] = 1;
            // Clear head.checkSumAdjustment.
            head[8] = head[9] = head[10] = head[11] = 0;
            var maxp = TableBytes("maxp"); // truncate numGlyphs
            // numGlyphs at byte 4 of maxp is set to the glyph count that loca now covers.
            maxp[4] = (byte)(((usable - 1) >> 8) & 0xFF); maxp[5] = (byte)((usable - 1) & 0xFF);
            var tables = new List<(string tag, byte[] data)>();
            // Only these tables are copied, listed in ascending tag order as the directory needs
            // ("OS/2" sorts before lowercase tags); absent optional ones are skipped.
            foreach (string tag in new[] { "OS/2", "cmap", "cvt ", "fpgm", "gasp", "glyf", "head", "hhea", "hmtx", "loca", "maxp", "name", "post", "prep" })
            {
                if (tag == "glyf") tables.Add((tag, glyf.ToArray()));
                else if (tag == "loca") tables.Add((tag, newLoca));
                else if (tag == "head") tables.Add((tag, head));
                else if (tag == "maxp") tables.Add((tag, maxp));
                else if (_tables.ContainsKey(tag)) tables.Add((tag, TableBytes(tag)));
            }
            return Assemble(tables);
        }

        /// <summary>
        /// Writes an sfnt: a 12-byte header, one 16-byte record per table, then each table padded
        /// to 4 bytes at the offsets the records give.
        /// </summary>
        private static byte[] Assemble(List<(string tag, byte[] data)> tables)
        {
            var output = new MemoryStream();
            int n = tables.Count;
            int searchRange = 1, entrySelector = 0;
            // searchRange is the largest power of two not above n, times 16. For n = 14: 8 * 16 =
            // 128, entrySelector 3, rangeShift 224 - 128 = 96.
            while (searchRange * 2 <= n) { searchRange *= 2; entrySelector++; }
            searchRange *= 16;
            int rangeShift = n * 16 - searchRange;
            var dir = new byte[12];
            WriteU32(dir, 0, 0x00010000u);
            dir[4] = (byte)(n >> 8); dir[5] = (byte)n;
            dir[6] = (byte)(searchRange >> 8); dir[7] = (byte)searchRange;
            dir[8] = (byte)(entrySelector >> 8); dir[9] = (byte)entrySelector;
            dir[10] = (byte)(rangeShift >> 8); dir[11] = (byte)rangeShift;
            output.Write(dir, 0, 12);
            // Table data starts right after the header and all records.
            int offset = 12 + n * 16;
            var records = new byte[n * 16];
            var data = new List<byte[]>();
            for (int i = 0; i < n; i++)
            {
                var (tag, bytes) = tables[i];
                Buffer.BlockCopy(Encoding.ASCII.GetBytes(tag.PadRight(4).Substring(0, 4)), 0, records, i * 16, 4);
                // The checksum uses the unpadded bytes; Checksum pads the last word with zeros, so
                // the padded block would give the same sum.
                WriteU32(records, i * 16 + 4, Checksum(bytes));
                WriteU32(records, i * 16 + 8, (uint)offset);
                WriteU32(records, i * 16 + 12, (uint)bytes.Length);
                int padded = (bytes.Length + 3) & ~3;
                var block = new byte[padded];
                Buffer.BlockCopy(bytes, 0, block, 0, bytes.Length);
                data.Add(block);
                offset += padded;
            }
            output.Write(records, 0, records.Length);
            foreach (var block in data) output.Write(block, 0, block.Length);
            return output.ToArray();
        }

        /// <summary>
        /// Sums big-endian 32-bit words, padding the final partial word with zeros; the sum wraps
        /// on overflow.
        /// </summary>
        private static uint Checksum(byte[] bytes)
        {
            uint sum = 0;
            for (int i = 0; i < bytes.Length; i += 4)
            {
                uint v = 0;
                for (int j = 0; j < 4; j++) v = (v << 8) | (uint)(i + j < bytes.Length ? bytes[i + j] : 0);
                sum += v;
            }
            return sum;
        }

        private static void WriteU32(byte[] target, int at, uint value)
        {
            target[at] = (byte)(value >> 24); target[at + 1] = (byte)(value >> 16);
            target[at + 2] = (byte)(value >> 8); target[at + 3] = (byte)value;
        }
        /// <summary>
        /// Big-endian read; an index past the data throws, which Subset turns into a fallback and
        /// the constructor passes on.
        /// </summary>
        private int U16(int at) { return (_data[at] << 8) | _data[at + 1]; }
        private short S16(int at) { return (short)U16(at); }
        private uint U32(int at) { return ((uint)_data[at] << 24) | ((uint)_data[at + 1] << 16) | ((uint)_data[at + 2] << 8) | _data[at + 3]; }
    }
}
