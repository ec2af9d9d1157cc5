/*
 * Data shapes for the product, line node, daily reward and share responses, with safe defaults for
 * lists and codes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelmeVo.Core.Models
{
    /// <summary>plugin/product/m.product.resp.json → data 节点</summary>
    public sealed class ProductCatalog
    {
        /// <summary>
        /// Defaults to an empty array, so callers can enumerate it without a null check when the
        /// value is never set.
        /// </summary>
        public IReadOnlyList<Product> Vip { get; init; } = System.Array.Empty<Product>();

        public IReadOnlyList<Product> Svip { get; init; } = System.Array.Empty<Product>();
    }

    /// <summary>plugin/service/line/list.php / switch.resp.json → node_data 解码</summary>
    public sealed class NodeConfig
    {
        /// <summary>
        /// Defaults to an empty string, not null.
        /// </summary>
        public string NodeData { get; init; } = string.Empty;

        public int NodeId { get; init; }
    }

    /// <summary>plugin/gw/m/reward/taskDailyList → Data 节点</summary>
    public sealed class DailyReward
    {
        public string? Interval { get; init; }
    }

    /// <summary>plugin/ex/share/info?type=wap → Data 节点</summary>
    public sealed class ShareDetails
    {
        public string? Url { get; init; }
        public string Code { get; init; } = string.Empty;
        public string? Content { get; init; }
        public string? Rule { get; init; }

        /// <summary>
        /// JsonIgnore makes System.Text.Json skip this property on both read and write, so code
        /// outside the serializer must fill it in.
        /// </summary>
        [JsonIgnore]
        public int RecommNum { get; init; }     // ex.recomm_num

        public int Score { get; init; }

        /// <summary>
        /// Also ignored by the serializer, like RecommNum.
        /// </summary>
        [JsonIgnore]
        public long RecommIntervalSeconds { get; init; }   // ex.recomm_interval
    }
}
