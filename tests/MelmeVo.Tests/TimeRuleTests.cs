/*
 * Checks plain rules without a backend: hour formatting that lets hours run past 24, and the drift
 * limit of the server time guard on a fixed fake clock.
 */
using MelmeVo.Core.Common;
using MelmeVo.Core.Timing;
using Microsoft.Extensions.Time.Testing;

namespace MelmeVo.Tests;

public class TimeRuleTests
{
    [Theory]
    [InlineData(0, "00:00:00")]
    [InlineData(90061, "25:01:01")]
    public void SecondsToHmsClampsAndDoesNotWrapHours(long seconds, string expected)
        => Assert.Equal(expected, TimeFormat.SecondsToHms(seconds));

    [Fact]
    public void ServerTimeGuardAcceptsExactly120SecondsOfDrift()
    {
        var time = new FakeTimeProvider(DateTimeOffset.FromUnixTimeSeconds(1_700_000_000));
        var guard = new ServerTimeGuard(time);
        // The limit is inclusive: 120 s of drift passes and 121 s fails.
        Assert.False(guard.IsGapTooLarge(1_700_000_000 - 120));
        Assert.True(guard.IsGapTooLarge(1_700_000_000 + 121));
    }
}
