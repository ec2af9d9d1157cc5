/*
 * Carries two kinds of domain change to the UI: a promotion panel model number, and a member
 * refresh with the old value, the new value and a generation number.
 */
using System;
using MelmeVo.Core.Models;

namespace MelmeVo.Core.Abstractions
{
    /// <summary>Core→UI 业务事件。领域层传值，UI 只做展示。</summary>
    public sealed class BusinessEvents
    {
        /// <summary>推广页配置变化：Core 转译 SystemConf.Promotion.PanelModel。</summary>
        public event Action<int>? PromotionConfigured;

        /// <summary>会员刷新提交事件。数据接受方和 UI 都不依赖调用路径。</summary>
        public event Action<MemberInfo?, MemberInfo?, long>? MemberRefreshing;

        /// <summary>
        /// The null-conditional invoke means publishing with no subscribers does nothing and does
        /// not throw.
        /// </summary>
        public void PublishPromotion(int model) => PromotionConfigured?.Invoke(model);

        public void PublishMember(MemberInfo? oldValue, MemberInfo? newValue, long generation)
            => MemberRefreshing?.Invoke(oldValue, newValue, generation);
    }
}
