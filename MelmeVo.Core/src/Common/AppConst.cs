/*
 * Time constants in seconds. The conf refresh interval is built from the server-time gap
 * threshold, so changing that threshold also changes how often conf is refreshed.
 */
using System;

namespace MelmeVo.Core.Common
{
    /// <summary>与时间相关的常量（单位为**秒**）</summary>
    public static class AppConst
    {
        public const long MemberDateThresholdSec = 86400;        // 24 小时，> 此值显示到期日
        public const long ServerTimeGapThresholdSec = 120;       // 服务器时间 120 秒无更新
        public static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);     // 每秒走动
        public static readonly TimeSpan ConfRefreshInterval = TimeSpan.FromSeconds(ServerTimeGapThresholdSec); // 每 120 秒刷新一次
    }
}
