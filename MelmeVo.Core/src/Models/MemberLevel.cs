/*
 * Membership tiers with fixed numeric values, Free lowest and Svip highest.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelmeVo.Core.Models;

/// <summary>会员等级。</summary>
public enum MemberLevel
{
    Free = 0,
    Vip = 1,
    Svip = 2,
}
