/*
 * Keeps four name lists for added, already-present, category-added and conflicting parameters, and
 * joins their counts into one summary line. Conflict names are appended only when there are any:
 * the first five are shown, with a trailing marker when there are more than five.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using BIMChecker.Core.Rules;

namespace BIMChecker.Revit.Mapping
{
    public sealed class LawParameterReport
    {
        public List<string> Added { get; } = new();
        public List<string> AlreadyPresent { get; } = new();
        public List<string> CategoryAdded { get; } = new();
        public List<string> Conflicts { get; } = new();

        /// <summary>한 줄 요약 문구</summary>
        public string Summary() =>
            $"추가 {Added.Count}개 · 범주 추가 {CategoryAdded.Count}개 · 이미 있음 {AlreadyPresent.Count}개 · 충돌로 건너뜀 {Conflicts.Count}개"
            + (Conflicts.Count == 0 ? "" : " (" + string.Join(", ", Conflicts.Take(5)) + (Conflicts.Count > 5 ? " 외" : "") + ")");
    }
}
