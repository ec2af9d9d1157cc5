using System.Text.Json;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Caching;
using MelmeVo.Core.Models;

namespace MelmeVo.Infrastructure;

/// <summary>
/// The current member. The token and user name are kept in the secure store and the rest of the
/// member in the business state, so a restart (or being offline) keeps the user signed in.
/// Generation grows on every sign-in and sign-out, so callers can drop answers that belong to an
/// earlier session. ApiCodes.ForceLogout in reply to any call signs the member out, unless the
/// token that request carried is no longer the signed-in one.
/// </summary>
public sealed class MemberSession : IMemberSession
{
    public const string TokenKey = "token";
    public const string UserNameKey = "username";

    private readonly IApiClient _api;
    private readonly ISecureStore _secure;
    private readonly IBusinessStateStore _store;
    private readonly BusinessEvents _events;
    private long _generation;

    public MemberSession(IApiClient api, ISecureStore secure, IBusinessStateStore store, BusinessEvents events)
    {
        _api = api;
        _secure = secure;
        _store = store;
        _events = events;
        if (api is ApiClient client) client.ForceLogoutReceived += OnForceLogoutReceived;
    }

    public MemberInfo? Current { get; private set; }
    public bool IsLoggedIn => Current?.IsLoggedIn == true;
    public long Generation => Interlocked.Read(ref _generation);

    public event Action<MemberInfo?>? Changed;
    public event Action? ForceLogoutRequested;

    public Task InitAsync(CancellationToken ct = default)
    {
        var token = _secure.Get(TokenKey);
        var json = _store.Read(CacheKeys.Member);
        if (!string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(json))
        {
            var member = JsonSerializer.Deserialize<MemberInfo>(json, JsonSerializerOptions.Web);
            if (member is not null) member.Token = token;
            Current = member;
        }
        return Task.CompletedTask;
    }

    public Task<ResResult<MemberInfo>> LoginAsync(string account, string password, CancellationToken ct = default)
        => SignInAsync(_api.LoginAsync(account, password, ct));

    public Task<ResResult<MemberInfo>> LoginByOtpAsync(string phone, string otpCode, CancellationToken ct = default)
        => SignInAsync(_api.LoginByOtpAsync(phone, otpCode, ct));

    public Task<ResResult<MemberInfo>> RegisterAsync(string account, string password, string inviteCode, CancellationToken ct = default)
        => SignInAsync(_api.RegisterAsync(account, password, inviteCode, ct));

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // The request takes the signed-in token from the secure store as it is built, so it starts
        // before the session is cleared; its answer, whatever it is, changes nothing here.
        var remote = _api.LogoutAsync(ct);
        ForceLogout();
        try
        {
            await remote;
        }
        catch (OperationCanceledException) { }
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (!IsLoggedIn) return;
        var generation = Generation;
        var r = await _api.GetMemberInfoAsync(ct);
        // A sign-in or sign-out during the request (a forced logout among them) owns the session now.
        if (generation != Generation) return;
        if (r.IsSuccess && r.Data is { IsLoggedIn: true } member)
        {
            Set(member);
        }
    }

    public void ForceLogout()
    {
        Interlocked.Increment(ref _generation);
        Set(null);
    }

    private void OnForceLogoutReceived(string? token)
    {
        if (string.IsNullOrEmpty(token) || token != Current?.Token) return;
        ForceLogout();
        ForceLogoutRequested?.Invoke();
    }

    private async Task<ResResult<MemberInfo>> SignInAsync(Task<ResResult<MemberInfo>> call)
    {
        var r = await call;
        if (r.IsSuccess && r.Data is { IsLoggedIn: true } member)
        {
            Interlocked.Increment(ref _generation);
            Set(member);
        }
        return r;
    }

    private void Set(MemberInfo? member)
    {
        var old = Current;
        Current = member;
        if (member is null)
        {
            _secure.Remove(TokenKey);
            _secure.Remove(UserNameKey);
            _store.Write(CacheKeys.Member, string.Empty);
        }
        else
        {
            _secure.Set(TokenKey, member.Token!);
            _secure.Set(UserNameKey, member.Username ?? string.Empty);
            // The token stays out of the business state; InitAsync puts it back from the secure
            // store.
            var kept = new MemberInfo { Username = member.Username, Level = member.Level, ExpireTime = member.ExpireTime, StartTime = member.StartTime };
            _store.Write(CacheKeys.Member, JsonSerializer.Serialize(kept, JsonSerializerOptions.Web));
        }
        _events.PublishMember(old, member, Generation);
        Changed?.Invoke(member);
    }
}
