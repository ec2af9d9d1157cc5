namespace MelmeVo.Core.Models
{
    /// <summary>
    /// 会员倒计时的语义化三态（单位为**秒**）。
    /// Message 是 **i18n 键**（如 "m000056"），由 UI 层查表渲染，
    /// 决定性逻辑（Mode）与语言无关，保持本层可单测。
    /// </summary>
    /// <param name="Mode">三态决策</param>
    /// <param name="Value">到期日模式=unix 秒；倒计时模式=剩余秒；其它模式忽略</param>
    /// <param name="Message">i18n 键（仅 Message 模式）；UI 层查表渲染</param>
    public readonly record struct TimeDisplay(TimeDisplayMode Mode, long Value, string Message)
    {
        /// <summary>真到期（>24h 且服务器时间耗 ≥120s）：Value=unix 秒 → "yyyy-mm-dd"</summary>
        public static TimeDisplay Date(long unixSec) => new(TimeDisplayMode.ExpiryDate, unixSec, null!);

        /// <summary>倒计时（<24h 且 120s→0）：Value=剩余秒 → HH:mm:ss</summary>
        public static TimeDisplay Count(long seconds) => new(TimeDisplayMode.Countdown, seconds, null!);

        /// <summary>登录/等待等提示：Value=参数（如剩余秒）；MessageKey 为 i18n 键（如 "m000056"/"m000057"）</summary>
        public static TimeDisplay Msg(string messageKey, long arg = 0) => new(TimeDisplayMode.Message, arg, messageKey);
    }
}
