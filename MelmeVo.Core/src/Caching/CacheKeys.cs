/*
 * Defines the keys for cached values and gives each key a fresh lifetime and a stale window. Ttl
 * checks the exact keys first. It then matches any key that starts with "share:info:", which is
 * the form ShareInfoForLanguage builds. Every other key, including SelectedLine, UniqueId and
 * OnlineDomain, falls back to 60 s and 600 s.
 */
using System;

namespace MelmeVo.Core.Caching
{
    /// <summary>缓存 key</summary>
    public static class CacheKeys
    {
        public const string Member = "member:info";
        public const string SystemConf = "system:conf";
        public const string LineList = "line:list";
        /// <summary>
        /// Product data has the longest windows in the table: 300 s fresh and 1800 s stale.
        /// </summary>
        public const string ProductList = "product:list";
        /// <summary>
        /// This key has no trailing colon, so it hits its own exact arm, not the prefix arm. A
        /// per-language key such as "share:info:en" hits the prefix arm instead. Both get 60 s and
        /// 600 s.
        /// </summary>
        public const string ShareInfo = "share:info";
        public const string RewardDaily = "reward:daily";

        /// <summary>多语言分享缓存 key = share:info:&lt;lang&gt;（ShareInfoCacheKey）</summary>
        public static string ShareInfoForLanguage(string language) => $"share:info:{language}";
        /// <summary>离线模式线路缓存 key</summary>
        public const string SelectedLine = "selected_line";
        /// <summary>唯一设备号缓存 key</summary>
        public const string UniqueId = "app:unique_id";
        /// <summary>在线仓域名缓存 key</summary>
        public const string OnlineDomain = "app:online_domain";

        /// <summary>(ttl, stale) TTL 表：member 60/300、conf 60/600、</summary>
        /// <summary>line 30/300、product 300/1800、reward 30/300、share 60/600（share:info* 同 60/600）</summary>
        public static (TimeSpan Ttl, TimeSpan Stale) Ttl(string key) => key switch
        {
            Member => (TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(300)),
            LineList => (TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(300)),
            ProductList => (TimeSpan.FromSeconds(300), TimeSpan.FromSeconds(1800)),
            SystemConf => (TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(600)),
            ShareInfo => (TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(600)),
            _ when key.StartsWith("share:info:", StringComparison.Ordinal) => (TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(600)),
            RewardDaily => (TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(300)),
            _ => (TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(600)),
        };
    }
}
