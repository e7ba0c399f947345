/*
 * Builds a PDF 1.4 file in memory from numbered indirect objects. Callers reserve or add objects,
 * which get 1-based numbers, and may fill reserved ones later so objects can refer to each other
 * before their bodies exist. Build then writes the objects in number order and records each byte
 * offset for the xref table and trailer. Helpers format numbers and text strings and zlib-compress
 * stream data for FlateDecode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace BIMChecker.Core.Reports.Pdf
{
    /// <summary>A very small PDF writer.</summary>
    internal sealed class PdfWriter
    {
        /// <summary>
        /// Slot i holds object number i + 1; null marks a reserved object that has not been filled
        /// yet.
        /// </summary>
        private readonly List<byte[]> _objects = new List<byte[]>();

        /// <summary>
        /// Returns the new object's number, which equals the list count, so the first object is 1.
        /// </summary>
        public int Reserve() { _objects.Add(null); return _objects.Count; }
        public int Add(string body)
        {
            int number = Reserve();
            Set(number, body);
            return number;
        }
        /// <summary>
        /// Overwrites the object's body, so a reserved number can be filled later or replaced.
        /// </summary>
        public void Set(int number, string body) { _objects[number - 1] = Ascii(body); }
        public int AddStream(string dictionaryEntries, byte[] data, bool compress)
        {
            int number = Reserve();
            SetStream(number, dictionaryEntries, data, compress);
            return number;
        }
        public void SetStream(int number, string dictionaryEntries, byte[] data, bool compress)
        {
            // The Length entry is the byte count of the stored stream, so it is the compressed
            // size when compress is true.
            byte[] stream = compress ? Zlib(data) : data;
            byte[] head = Ascii("<< " + dictionaryEntries
                + (dictionaryEntries.Length > 0 ? " " : "") + "/Length "
                + stream.Length.ToString(CultureInfo.InvariantCulture)
                + (compress ? " /Filter /FlateDecode" : "") + " >>\nstream\n");
            byte[] tail = Ascii("\nendstream");
            byte[] all = new byte[head.Length + stream.Length + tail.Length];
            Buffer.BlockCopy(head, 0, all, 0, head.Length);
            Buffer.BlockCopy(stream, 0, all, head.Length, stream.Length);
            Buffer.BlockCopy(tail, 0, all, head.Length + stream.Length, tail.Length);
            _objects[number - 1] = all;
        }

        /// <summary>Serializes the PDF document. Every reserved object must be populated.</summary>
        public byte[] Build(int rootNumber, int infoNumber)
        {
            var ms = new MemoryStream();
            void Put(byte[] bytes) { ms.Write(bytes, 0, bytes.Length); }
            Put(Ascii("%PDF-1.4\n"));
            Put(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A }); // binary line marker
            // Offsets are taken before each "N 0 obj" header, because xref entries point at the
            // object header.
            var offsets = new long[_objects.Count];
            for (int i = 0; i < _objects.Count; i++)
            {
                // Any object that was reserved but never set stops the build here, before a broken
                // xref is written.
                byte[] body = _objects[i] ?? throw new InvalidOperationException("PDF 객체 " + (i + 1) + " 이 채워지지 않았습니다.");
                offsets[i] = ms.Position;
                Put(Ascii((i + 1).ToString(CultureInfo.InvariantCulture) + " 0 obj\n"));
                Put(body);
                Put(Ascii("\nendobj\n"));
            }
            long xref = ms.Position;
            var table = new StringBuilder();
            // The count includes object 0, the free head entry written on the next line.
            table.Append("xref\n0 ").Append((_objects.Count + 1).ToString(CultureInfo.InvariantCulture)).Append('\n');
            table.Append("0000000000 65535 f \n");
            // Each offset is zero-padded to ten digits, so each xref entry is exactly 20 bytes
            // including its trailing space and newline.
            foreach (long offset in offsets) table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            // startxref gives the byte position of the "xref" keyword, recorded before the table
            // text was appended.
            table.Append("trailer\n<< /Size ").Append((_objects.Count + 1).ToString(CultureInfo.InvariantCulture))
                .Append(" /Root ").Append(rootNumber.ToString(CultureInfo.InvariantCulture)).Append(" 0 R /Info ")
                .Append(infoNumber.ToString(CultureInfo.InvariantCulture)).Append(" 0 R >>\n")
                .Append("startxref\n").Append(xref.ToString(CultureInfo.InvariantCulture)).Append("\n%%EOF\n");
            Put(Ascii(table.ToString()));
            return ms.ToArray();
        }

        // Minimal zlib wrapper (2-byte header + deflate + Adler-32).
        public static byte[] Zlib(byte[] raw)
        {
            var ms = new MemoryStream();
            // zlib header bytes, then raw deflate data from DeflateStream, then the Adler-32 of
            // the uncompressed input.
            ms.WriteByte(0x78); ms.WriteByte(0x9C);
            // leaveOpen keeps ms usable after disposing the deflate stream, which flushes the last
            // block before the checksum is appended.
            using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, leaveOpen: true)) deflate.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            // Adler-32 keeps two sums modulo 65521. Input "a" (97) gives a = 98 and b = 98, so
            // adler = 0x00620062.
            foreach (byte c in raw) { a = (a + c) % 65521; b = (b + a) % 65521; }
            uint adler = (b << 16) | a;
            // The checksum is written big-endian, as zlib requires.
            ms.WriteByte((byte)(adler >> 24)); ms.WriteByte((byte)(adler >> 16));
            ms.WriteByte((byte)(adler >> 8)); ms.WriteByte((byte)adler);
            return ms.ToArray();
        }

        /// <summary>
        /// Up to three decimals with no trailing zeros: 0.1234 becomes "0.123", 2.0 becomes "2",
        /// 0.5 becomes "0.5".
        /// </summary>
        public static string Number(double value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>PDF literal string for text (printable ASCII passes through; anything else becomes a UTF-16BE hex string).</summary>
        public static string TextString(string value)
        {
            value = value ?? "";
            bool latin = true;
            // Any character outside 0x20–0x7E, including tabs and newlines, switches the whole
            // string to hex form.
            foreach (char c in value) if (c >= 0x20 && c <= 0x7E) continue; else { latin = false; break; }
            // Backslash is escaped first so the backslashes added for parentheses are not doubled.
            if (latin) return "(" + value.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")";
            // FEFF is the UTF-16BE byte order mark that PDF uses to mark Unicode text strings; "가"
            // becomes "<FEFFAC00>".
            var hex = new StringBuilder("<FEFF");
            foreach (byte b in Encoding.BigEndianUnicode.GetBytes(value)) hex.Append(b.ToString("X2"));
            return hex.Append('>').ToString();
        }

        private static byte[] Ascii(string text)
        {
            var bytes = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Characters up to 0xFF are written as one byte each. Anything above, such as
                // Hangul in a dictionary, throws instead of being truncated.
                if (c > 0xFF) throw new InvalidOperationException("PDF 사전에는 ASCII 텍스트만 쓸 수 있습니다: " + c);
                bytes[i] = (byte)c;
            }
            return bytes;
        }
    }
}
