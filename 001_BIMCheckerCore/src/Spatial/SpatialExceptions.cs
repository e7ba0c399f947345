using System;

namespace BIMChecker.Core.Spatial
{
    /// <summary>스냅샷/입력 계약 위반(비정상 좌표 등). 예외로 드러내서 조용한 오염을 막는다.</summary>
    public sealed class SpatialInputException : Exception
    {
        /// <summary>
        /// Thrown for inputs that break the contract, such as NaN or infinite coordinates.
        /// </summary>
        public SpatialInputException(string message) : base(message) { }
    }

    /// <summary>격자/정점 한도 초과 등 계산 한도 위반(조용한 축소 금지).</summary>
    public sealed class SpatialLimitException : Exception
    {
        /// <summary>
        /// Thrown when a computation limit is exceeded, instead of returning a shrunk result.
        /// </summary>
        public SpatialLimitException(string message) : base(message) { }
    }
}
