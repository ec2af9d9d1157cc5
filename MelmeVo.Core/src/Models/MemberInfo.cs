using System;

namespace MelmeVo.Core.Models
{
    /// <summary>userinfo / login Data 节点（多 token/start_time 为可空）</summary>
    public class MemberInfo
    {
        public string? Token { get; set; }
        public string? Username { get; set; }
        public MemberLevel Level { get; set; }

        /// <summary>时间戳驱动；到期日/倒计时由 expireTime、startTime 计算</summary>
        public DateTimeOffset? ExpireTime { get; set; }
        public long? StartTime { get; set; }

        /// <summary>
        /// Only the token counts here, so a cached snapshot that still holds a token reports as
        /// logged in even when offline.
        /// </summary>
        public bool IsLoggedIn => !string.IsNullOrWhiteSpace(Token); // 离线快照仍在线
    }
}
