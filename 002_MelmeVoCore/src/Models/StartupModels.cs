namespace MelmeVo.Core.Models;

public enum TimeDisplayMode { ExpiryDate, Countdown, Message }
