/*
 * Holds the settings for producing a PDF report and the description of a finished one: the PDF
 * bytes, page count, font details, and per-page text lines, missing characters and notes gathered
 * while rendering.
 */
using System.Collections.Generic;

namespace BIMChecker.Core.Reports
{
    /// <summary>PDF 출력 옵션.</summary>
    public sealed class PdfReportOptions
    {
        public string FontPath { get; set; }
        public string Title { get; set; }
        public double FontSize { get; set; } = 9;
        /// <summary>모델 점검을 서두에 포함한다.</summary>
        public bool IncludeReadiness { get; set; } = true;

        /// <summary>글리프 서브셋을 쓴다.</summary>
        public bool SubsetFont { get; set; } = true;
    }

    /// <summary>만든 PDF의 바이트와 폰트·페이지 정보.</summary>
    public sealed class PdfRenderInfo
    {
        public int PageCount { get; set; }
        public string FontPath { get; set; }
        public int FsType { get; set; }
        public bool Subsetted { get; set; }
        /// <summary>
        /// Starts as an empty array, not null, so Bytes can be read before anything is rendered.
        /// </summary>
        public byte[] Bytes { get; set; } = new byte[0];
        public string FontName { get; set; } = string.Empty;
        /// <summary>
        /// These lists are get-only and created up front, so code that fills them adds entries
        /// instead of assigning new lists.
        /// </summary>
        public List<string> MissingCharacters { get; } = new List<string>();
        public List<List<string>> PageTexts { get; } = new List<List<string>>();
        public List<string> Notes { get; } = new List<string>();
    }
}
