/*
 * Three completeness states, with Unknown kept apart from Incomplete.
 */
using BIMChecker.Core.Extract;
using BIMChecker.Core.Spatial;

namespace BIMChecker.Core.Relations
{
    public enum CompletenessState { Unknown, Incomplete, Complete }
}
