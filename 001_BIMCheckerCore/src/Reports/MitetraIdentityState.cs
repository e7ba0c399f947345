/*
 * A three-valued identity comparison in which Unknown stays distinct from Mismatch.
 */
using BIMChecker.Core.Checkers;
using BIMChecker.Core.Extract;
using BIMChecker.Core.Licensing;
using BIMChecker.Core.Results;
using BIMChecker.Core.Rules;
using BIMChecker.Core.Spatial;

namespace BIMChecker.Core.Reports
{
    public enum MitetraIdentityState { Match, Mismatch, Unknown }
}
