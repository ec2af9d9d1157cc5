/*
 * Turns second counts into countdown text, and Unix seconds into a date in the local time zone.
 */
using System;
using System.Globalization;

namespace MelmeVo.Core.Common
{
    /// <summary>时间格式化（不含 i18n；三态文案的语言化在各平台）</summary>
    public static class TimeFormat
    {
        /// <summary>HH:mm:ss，全平台恒常（含 &gt;24h）；≤0 → "00:00:00"</summary>
        public static string SecondsToHms(long sec)
        {
            if (sec <= 0) return "00:00:00";
            // Hours are not wrapped at 24. For example, 90061 gives h=25, then 61 left over gives
            // m=1 and s=1, so the result is "25:01:01".
            long h = sec / 3600, m = (sec % 3600) / 60, s = sec % 60;
            return $"{h:D2}:{m:D2}:{s:D2}";
        }

        /// <summary>Unix 秒 → yyyy-MM-dd（到期日，Invariant）</summary>
        public static string ExpiryDate(long unixSec)
            => DateTimeOffset.FromUnixTimeSeconds(unixSec).LocalDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
