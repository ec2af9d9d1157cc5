namespace MelmeVo.Core.Models;

/// <summary>
/// Numeric values are fixed; Svip is the highest level.
/// </summary>
public enum MemberLevel { Free = 0, Vip = 1, Svip = 2 }
public enum TimeDisplayMode { ExpiryDate, Countdown, Message }
