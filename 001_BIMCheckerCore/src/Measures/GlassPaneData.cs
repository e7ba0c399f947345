/*
 * Describes one glass pane: its kind, its thickness, and whether it has film and how thick that
 * film is.
 */
namespace BIMChecker.Core.Measures
{
    public sealed class GlassPaneData
    {
        public GlassPaneKind Kind { get; set; }
        public double? ThicknessMeters { get; set; }
        public bool? HasFilm { get; set; }
        public double? FilmThicknessMeters { get; set; }
    }
}
