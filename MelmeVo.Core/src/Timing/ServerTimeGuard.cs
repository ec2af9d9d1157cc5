/*
 * Measures the absolute gap in seconds between the injected clock and a server unix time, and
 * flags it when the gap exceeds AppConst's threshold.
 */
using MelmeVo.Core.Common;

namespace MelmeVo.Core.Timing;

/// <summary>本地时间与服务器时间差超过 120s 视为过大。</summary>
public sealed class ServerTimeGuard
{
    private readonly TimeProvider _time;
    public ServerTimeGuard(TimeProvider time) => _time = time;
    public long TimeGapSeconds(long serverUnixSec) => Math.Abs(_time.GetUtcNow().ToUnixTimeSeconds() - serverUnixSec);
    public bool IsGapTooLarge(long serverUnixSec) => TimeGapSeconds(serverUnixSec) > AppConst.ServerTimeGapThresholdSec;
}
