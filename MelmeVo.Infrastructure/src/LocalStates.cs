using System.Globalization;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Caching;

namespace MelmeVo.Infrastructure;

/// <summary> A GUID made once and kept, so the device keeps one id across runs. </summary>
public sealed class DeviceId : IDeviceId
{
    private readonly IBusinessStateStore _store;
    private readonly object _gate = new();

    public DeviceId(IBusinessStateStore store) => _store = store;

    public string Get()
    {
        lock (_gate)
        {
            var id = _store.Read(CacheKeys.UniqueId);
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString("N");
                _store.Write(CacheKeys.UniqueId, id);
            }
            return id;
        }
    }
}

/// <summary> The route mode is a user choice, so it is kept; smart routing until one is made. </summary>
public sealed class RouteMode : IRouteMode
{
    private const string Key = "route_global";
    private readonly IBusinessStateStore _store;

    public RouteMode(IBusinessStateStore store) => _store = store;

    public bool IsGlobal => _store.Read(Key) == bool.TrueString;

    public void Set(bool isGlobal) => _store.Write(Key, isGlobal.ToString());
}

/// <summary> The chosen language is kept; until one is chosen, the UI culture's language is used. </summary>
public sealed class LanguageState : ILanguageState
{
    private const string Key = "language";
    private readonly IBusinessStateStore _store;

    public LanguageState(IBusinessStateStore store) => _store = store;

    public string Current => _store.Read(Key) ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

    public void Set(string twoLetterCode) => _store.Write(Key, twoLetterCode);
}

/// <summary> Run state only: the clock is checked again at every start. </summary>
public sealed class ClockGuardState : IClockGuardState
{
    private readonly object _gate = new();

    public bool IsClockOff { get; private set; }
    public long GapSeconds { get; private set; }
    public long Version { get; private set; }

    public event Action? Changed;

    public void Report(bool clockOff, long gapSeconds)
    {
        var gap = clockOff ? gapSeconds : 0;
        lock (_gate)
        {
            if (clockOff == IsClockOff && gap == GapSeconds) return;
            IsClockOff = clockOff;
            GapSeconds = gap;
            Version++;
        }
        // Raised outside the lock so handlers may read the state back.
        Changed?.Invoke();
    }
}

/// <summary>
/// The backend sends three URLs; privacy and agreement are pages of the home site, so they are
/// derived from its address.
/// </summary>
public sealed class AppLinks : IAppLinks
{
    public string Website { get; private set; } = string.Empty;
    public string Privacy { get; private set; } = string.Empty;
    public string Agreement { get; private set; } = string.Empty;
    public string Support { get; private set; } = string.Empty;
    public string Share { get; private set; } = string.Empty;

    public void Update(string menuHomeUrl, string menuHelpUrl, string shareUrl)
    {
        Website = menuHomeUrl;
        Privacy = menuHomeUrl.TrimEnd('/') + "/privacy";
        Agreement = menuHomeUrl.TrimEnd('/') + "/agreement";
        Support = menuHelpUrl;
        Share = shareUrl;
    }
}

public sealed class UpgradeNotifier : IUpgradeNotifier
{
    public event Action<UpgradeInfo>? UpgradeAvailable;

    public void Publish(UpgradeInfo info) => UpgradeAvailable?.Invoke(info);
}
