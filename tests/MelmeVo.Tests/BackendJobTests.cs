using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Models;
using MelmeVo.Core.Timing;
using MelmeVo.Infrastructure;

namespace MelmeVo.Tests;

/// <summary> Each account and catalog job end to end, through the registered classes and the stand-in backend. </summary>
[Collection("backend")]
public sealed class BackendJobTests : IDisposable
{
    private readonly BackendFixture _backend;
    private readonly Client _client;
    private readonly IMemberSession _session;
    private readonly IApiClient _api;

    public BackendJobTests(BackendFixture backend)
    {
        _backend = backend;
        _client = new Client(backend.BaseUrl);
        _session = _client.Get<IMemberSession>();
        _api = _client.Get<IApiClient>();
    }

    public void Dispose() => _client.Dispose();

    [Fact]
    public async Task RegisterSignsInAndTheSessionSurvivesARestart()
    {
        MemberInfo? changed = null;
        _session.Changed += m => changed = m;
        var member = await _client.SignUpAsync(_backend);
        Assert.True(_session.IsLoggedIn);
        Assert.Same(member, changed);
        // Generation reads 1 after the first sign-in of a fresh Client. LogoutClearsTheSession…
        // expects it to step to 2.
        Assert.Equal(1, _session.Generation);

        // The restarted Client shares the data directory, so InitAsync must restore the user from
        // storage, and the backend must still accept the stored token.
        using var restarted = new Client(_backend.BaseUrl, _client.DataDir);
        var session = restarted.Get<IMemberSession>();
        await session.InitAsync();
        Assert.Equal(member.Username, session.Current?.Username);
        Assert.True((await restarted.Get<IApiClient>().GetMemberInfoAsync()).IsSuccess);
    }

    [Fact]
    public async Task LoginChecksThePassword()
    {
        // "demo" with "demo1234" must be an account in the fixture's seed. A refusal leaves the
        // session signed out and carries a message.
        var wrong = await _session.LoginAsync("demo", "not-it");
        Assert.False(wrong.IsSuccess);
        Assert.False(_session.IsLoggedIn);
        Assert.False(string.IsNullOrEmpty(wrong.Msg));

        Assert.True((await _session.LoginAsync("demo", "demo1234")).IsSuccess);
        Assert.Equal("demo", _session.Current?.Username);
    }

    [Fact]
    public async Task OtpLoginUsesTheCodeTheSmsStandInWrote()
    {
        // The random eight-digit suffix gives an 11-digit number, inside the backend's 6 to 15
        // digit rule, and a new account on each run of the shared backend.
        var phone = "139" + Random.Shared.Next(10_000_000, 99_999_999);
        Assert.True((await _api.SendOtpAsync(phone)).IsSuccess);
        // "000000x" has seven characters, so it never matches a six-digit code. The backend
        // removes a code only after a successful login, so the real code still works on the next
        // line.
        Assert.False((await _session.LoginByOtpAsync(phone, "000000x")).IsSuccess);

        Assert.True((await _session.LoginByOtpAsync(phone, _backend.LastOtp(phone))).IsSuccess);
        Assert.Equal(phone, _session.Current?.Username);
    }

    [Fact]
    public async Task ChangePasswordTakesEffectForTheNextLogin()
    {
        var member = await _client.SignUpAsync(_backend);
        // A confirmation that differs from the new password is refused, so the password is still
        // "secret1" for the next call, which the signed-up account is expected to have.
        Assert.False((await _api.ChangePasswordAsync("secret1", "secret2", "secret3")).IsSuccess);
        Assert.True((await _api.ChangePasswordAsync("secret1", "secret2", "secret2")).IsSuccess);

        Assert.False((await _session.LoginAsync(member.Username!, "secret1")).IsSuccess);
        Assert.True((await _session.LoginAsync(member.Username!, "secret2")).IsSuccess);
    }

    [Fact]
    public async Task DeletedAccountCannotLogIn()
    {
        var member = await _client.SignUpAsync(_backend);
        Assert.False((await _api.DeleteAccountAsync("wrong1")).IsSuccess);
        // Deleting the account also drops every token it held on the backend.
        Assert.True((await _api.DeleteAccountAsync("secret1")).IsSuccess);
        // DeleteAccountViewModel signs out next; the backend has already dropped the token.
        var forced = 0;
        _session.ForceLogoutRequested += () => forced++;
        // The backend refuses this logout because the token is gone. Even so, the session's own
        // logout must not raise ForceLogoutRequested.
        await _session.LogoutAsync();
        Assert.Equal(0, forced);
        Assert.False((await _session.LoginAsync(member.Username!, "secret1")).IsSuccess);
    }

    [Fact]
    public async Task LogoutClearsTheSessionAndStartsANewGeneration()
    {
        var member = await _client.SignUpAsync(_backend);
        var changes = new List<MemberInfo?>();
        _session.Changed += changes.Add;
        var forced = 0;
        _session.ForceLogoutRequested += () => forced++;
        await _session.LogoutAsync();

        Assert.False(_session.IsLoggedIn);
        // Logout raises Changed exactly once, with null, and moves Generation from 1 to 2.
        Assert.Equal([null], changes);
        Assert.Equal(2, _session.Generation);
        // The line list needs no token and still succeeds while signed out; member info needs one
        // and fails.
        Assert.Equal(ApiCodes.Ok, (await _api.GetLineListAsync()).Code);
        Assert.NotEqual(ApiCodes.Ok, (await _api.GetMemberInfoAsync()).Code);
        // The backend no longer takes the token the session held.
        _client.Get<ISecureStore>().Set(MemberSession.TokenKey, member.Token!);
        // Putting the old token back makes the client send it again. The backend removed it at
        // logout and answers ForceLogout, yet nothing must be raised because no one is signed in.
        Assert.Equal(ApiCodes.ForceLogout, (await _api.GetMemberInfoAsync()).Code);
        Assert.Equal(0, forced);
    }

    [Fact]
    public async Task RefreshPicksUpTheLevelAndAnyCallForcesLogoutWhenSignedInElsewhere()
    {
        var member = await _client.SignUpAsync(_backend);
        _backend.State.Upgrade(member.Username!, (int)MemberLevel.Svip, 30);
        // Upgrade changes only the backend's account, so the SVIP level must arrive through
        // RefreshAsync.
        await _session.RefreshAsync();
        Assert.Equal(MemberLevel.Svip, _session.Current?.Level);
        var share = _client.Get<IShareRepository>();
        Assert.True((await share.GetShareAsync()).IsSuccess);

        using var other = new Client(_backend.BaseUrl);
        // Signing in from another Client gives the account a new token and drops the old one, so
        // this client's next call meets ForceLogout.
        Assert.True((await other.Get<IMemberSession>().LoginAsync(member.Username!, "secret1")).IsSuccess);
        var forced = 0;
        _session.ForceLogoutRequested += () => forced++;
        // A refusal is returned as it came, not as the cached copy.
        var refused = await share.GetShareAsync(forceRefresh: true);
        Assert.Equal(ApiCodes.ForceLogout, refused.Code);
        Assert.Null(refused.Data);
        // The refused call must raise ForceLogoutRequested once and clear the current member.
        Assert.Equal(1, forced);
        Assert.Null(_session.Current);
    }

    [Fact]
    public async Task LinesComeFromTheBackendThenTheCacheThenAsStaleFallback()
    {
        var lines = _client.Get<ILineRepository>();
        var remote = await lines.GetLinesAsync();
        Assert.Equal(CacheValueSource.Remote, remote.Source);
        Assert.True(remote.RequestSequence > 0);
        Assert.Contains(remote.Data!.Vip, l => l.Name == "Hong Kong 01");
        // The first read goes to the backend with a positive request sequence. A second read
        // within the TTL comes from memory.
        Assert.Equal(CacheValueSource.Memory, (await lines.GetLinesAsync()).Source);

        // The offline Client points at a port the test expects to be unused, but it reads the
        // first Client's data directory. A forced refresh then fails with NetworkError and falls
        // back to the stored copy.
        using var offline = new Client($"http://127.0.0.1:{Client.FreePort()}/", _client.DataDir);
        Assert.Equal(ApiCodes.NetworkError, (await offline.Get<IApiClient>().GetLineListAsync()).Code);
        var fallback = await offline.Get<ILineRepository>().GetLinesAsync(forceRefresh: true);
        Assert.True(fallback.IsSuccess);
        Assert.Equal(CacheValueSource.StaleFallback, fallback.Source);
        Assert.Equal(2, fallback.Data!.Svip.Count);
    }

    [Fact]
    public async Task ProductsCarryPayUrlsAndArePeekedFromMemory()
    {
        var products = _client.Get<IProductRepository>();
        // Nothing is in the cache before the first fetch. Afterwards the peek must return the very
        // object held in memory.
        Assert.Null(await products.PeekAsync());
        var catalog = (await products.GetProductsAsync()).Data!;
        // Pay URLs are built from the request's origin, so they start with the fixture's base URL.
        Assert.StartsWith(_backend.BaseUrl + "pay/", catalog.Vip[0].PayUrl);
        Assert.Same(catalog, await products.PeekAsync());
    }

    [Fact]
    public async Task ShareReferralsRaiseTheRecommendation()
    {
        var share = _client.Get<IShareRepository>();
        _client.Get<ILanguageState>().Set("en");
        // While signed out, the share call is refused.
        Assert.NotEqual(ApiCodes.Ok, (await share.GetShareAsync()).Code);
        await _client.SignUpAsync(_backend);
        var code = (await share.GetShareAsync(forceRefresh: true)).Data!.Code;

        using var friend = new Client(_backend.BaseUrl);
        await friend.SignUpAsync(_backend, inviteCode: code);
        var result = await share.GetShareAsync(forceRefresh: true);
        Assert.Equal(1, result.Data!.RecommNum);
        // The seed's base seconds plus one referral's seconds must add up to 3600.
        Assert.Equal(3600, result.Data.RecommIntervalSeconds);

        _client.Get<RecommendationStateCoordinator>().Apply(result.Data.RecommNum, result.Data.RecommIntervalSeconds, result.RequestSequence, () => true);
        // The coordinator stores the count and seconds through SettingsRepository, so
        // RecommendTime reads the same 3600.
        Assert.Equal(new RecommendationSnapshot(1, 3600), _client.Get<IRecommendationStore>().Recommendation);
        Assert.Equal(3600, _client.Get<ISettingsRepository>().RecommendTime);
    }

    [Fact]
    public async Task DailyRewardIsGrantedOnceADayToEachAccountOnADevice()
    {
        var first = await _client.SignUpAsync(_backend);
        var state = _client.Get<TimeStateService>();
        var home = _client.Get<HomeTimeCoordinator>();
        var settings = _client.Get<ISettingsRepository>();
        async Task ClaimAndStartAsync()
        {
            Assert.Equal(DailyRewardGate.CanClaim, home.DecideDailyReward());
            var reward = await _api.ClaimDailyRewardAsync();
            // The reward interval arrives as a string. After it is applied, the day's free time
            // must be 1800.
            home.ApplyDailyReward(state.CurrentDay(), long.Parse(reward.Data!.Interval!));
            Assert.Equal(1800, state.GetTodayFreeTime(state.CurrentDay()));
            Assert.Equal(ConnectAction.StartWithLock, home.DecideConnect(true, false));
            home.SetLocalEndTime(state.CurrentDay());
        }

        await ClaimAndStartAsync();
        var firstEnd = settings.LocalEndTime;
        Assert.Equal(DailyRewardGate.AlreadyClaimedToday, home.DecideDailyReward());
        Assert.False((await _api.ClaimDailyRewardAsync()).IsSuccess);

        await _session.LogoutAsync();
        // The minute's advance makes the second account's end time differ from the first. The
        // settings are kept per user name, so logging back in as the first account brings back its
        // own end time and its already-claimed state.
        _client.Time.Advance(TimeSpan.FromMinutes(1));
        await _client.SignUpAsync(_backend);
        await ClaimAndStartAsync();
        Assert.NotEqual(firstEnd, settings.LocalEndTime);

        await _session.LogoutAsync();
        Assert.True((await _session.LoginAsync(first.Username!, "secret1")).IsSuccess);
        Assert.Equal(firstEnd, settings.LocalEndTime);
        Assert.Equal(DailyRewardGate.AlreadyClaimedToday, home.DecideDailyReward());
    }

    [Fact]
    public async Task BootstrapFeedsLinksClockGuardUpgradeAndPromotion()
    {
        UpgradeInfo? upgrade = null;
        int? promotion = null;
        _client.Get<IUpgradeNotifier>().UpgradeAvailable += u => upgrade = u;
        _client.Get<BusinessEvents>().PromotionConfigured += m => promotion = m;
        var bootstrap = _client.Get<IAppBootstrap>();
        var clock = _client.Get<IClockGuardState>();

        Assert.True(await bootstrap.InitAsync());
        // The links are the request origin followed by the seed's page paths.
        Assert.Equal(_backend.BaseUrl + "page/home/privacy", _client.Get<IAppLinks>().Privacy);
        Assert.Equal(_backend.BaseUrl + "page/help", _client.Get<IAppLinks>().Support);
        Assert.False(clock.IsClockOff);
        Assert.Equal(1, upgrade?.Model);
        Assert.Equal(1, promotion);

        // The client's clock moves an hour ahead while the backend's clock does not. A refresh
        // that is not yet stale leaves the guard untouched; a 2-minute limit forces a refresh, and
        // the server time then shows a gap of about 3600 seconds.
        _client.Time.Advance(TimeSpan.FromHours(1));
        await bootstrap.RefreshIfStaleAsync(TimeSpan.FromHours(2));
        Assert.False(clock.IsClockOff);
        await bootstrap.RefreshIfStaleAsync(TimeSpan.FromMinutes(2));
        Assert.True(clock.IsClockOff);
        Assert.InRange(clock.GapSeconds, 3590, 3610);
    }
}
