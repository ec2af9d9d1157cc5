// Stand-in for the MelmeVo backend server's data: accounts, tokens, one-time codes, rewards,
// referrals and the catalogs, kept in memory and seeded from seed.json. Payment is not taken here:
// nothing over HTTP raises an account's level; only Upgrade, called by a test, does.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace MelmeVo.Stubs.Backend;

/// <summary> The reply envelope the client reads as ResResult. </summary>
public sealed record Reply(int Code, string? Msg, object? Data = null);

public sealed class BackendState
{
    public const int Ok = 200, BadRequest = 400, LoginRequired = 401, Forbidden = 403, NotFound = 404, Conflict = 409, ForceLogout = 6666;

    private readonly Seed _seed;
    private readonly string _smsLog;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private readonly object _gate = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _tokens = new();
    private readonly Dictionary<string, (string Code, DateTimeOffset Expires)> _otps = new();

    public BackendState(Seed seed, string smsLog, TimeProvider time, ILogger log)
    {
        _seed = seed;
        _smsLog = smsLog;
        _time = time;
        _log = log;
        foreach (var a in seed.Accounts) Add(a.Account, a.Password, null);
    }

    public Reply Register(string? account, string? password, string? inviteCode)
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(account) || string.IsNullOrEmpty(password) || password.Length < 6)
                return new(BadRequest, "An account and a password of at least 6 characters are needed.");
            if (_accounts.ContainsKey(account)) return new(Conflict, "This account already exists.");
            string? inviter = null;
            if (!string.IsNullOrWhiteSpace(inviteCode))
            {
                inviter = _accounts.Values.FirstOrDefault(a => a.ShareCode == inviteCode.Trim().ToUpperInvariant())?.ShareCode;
                if (inviter is null) return new(BadRequest, "The invite code is not valid.");
            }
            return SignIn(Add(account.Trim(), password, inviter));
        }
    }

    public Reply Login(string? account, string? password)
    {
        lock (_gate)
        {
            return account is not null && _accounts.TryGetValue(account.Trim(), out var a) && a.Password == password
                ? SignIn(a)
                : new(BadRequest, "Wrong account or password.");
        }
    }

    /// <summary> The SMS stand-in: the code goes to the SMS log file and the server log. </summary>
    public Reply SendOtp(string? mobile)
    {
        if (mobile is null || mobile.Length is < 6 or > 15 || !mobile.All(char.IsAsciiDigit))
            return new(BadRequest, "The phone number is not valid.");
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
        lock (_gate)
        {
            _otps[mobile] = (code, _time.GetUtcNow().AddSeconds(_seed.OtpLifetimeSeconds));
            File.AppendAllText(_smsLog, $"{_time.GetUtcNow():O} {mobile} {code}{Environment.NewLine}");
        }
        _log.LogInformation("SMS to {Mobile}: verification code {Code}", mobile, code);
        return new(Ok, null);
    }

    /// <summary> A phone number signs in as its own account, made on first use. </summary>
    public Reply LoginByOtp(string? phone, string? code)
    {
        lock (_gate)
        {
            if (phone is null || !_otps.TryGetValue(phone, out var otp) || otp.Code != code || otp.Expires < _time.GetUtcNow())
                return new(BadRequest, "The verification code is wrong or has expired.");
            _otps.Remove(phone);
            return SignIn(_accounts.GetValueOrDefault(phone) ?? Add(phone, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), null));
        }
    }

    public Reply ChangePassword(string? token, string? oldPassword, string? newPassword, string? confirmPassword)
    {
        lock (_gate)
        {
            if (Authenticate(token, out var a) is { } denied) return denied;
            if (a.Password != oldPassword) return new(BadRequest, "The current password is wrong.");
            if (newPassword != confirmPassword) return new(BadRequest, "The new passwords differ.");
            if (newPassword is null || newPassword.Length < 6) return new(BadRequest, "The new password needs at least 6 characters.");
            a.Password = newPassword;
            return new(Ok, null);
        }
    }

    public Reply DeleteAccount(string? token, string? password)
    {
        lock (_gate)
        {
            if (Authenticate(token, out var a) is { } denied) return denied;
            if (a.Password != password) return new(BadRequest, "The password is wrong.");
            _accounts.Remove(a.Name);
            foreach (var t in _tokens.Where(p => p.Value == a).Select(p => p.Key).ToList()) _tokens.Remove(t);
            return new(Ok, null);
        }
    }

    public Reply Logout(string? token)
    {
        lock (_gate)
        {
            if (Authenticate(token, out _) is { } denied) return denied;
            _tokens.Remove(token!);
            return new(Ok, null);
        }
    }

    public Reply MemberInfo(string? token)
    {
        lock (_gate) return Authenticate(token, out var a) ?? new(Ok, null, Member(a, token!));
    }

    /// <summary> Once a server day per account. </summary>
    public Reply ClaimDailyReward(string? token)
    {
        lock (_gate)
        {
            if (Authenticate(token, out var a) is { } denied) return denied;
            var today = DateOnly.FromDateTime(_time.GetLocalNow().DateTime);
            if (a.LastRewardDay == today) return new(Conflict, "Today's reward has already been claimed.");
            a.LastRewardDay = today;
            return new(Ok, null, new { interval = _seed.DailyRewardSeconds.ToString(CultureInfo.InvariantCulture) });
        }
    }

    public Reply Lines() => new(Ok, null, new { vip = _seed.VipLines.Select(Public), svip = _seed.SvipLines.Select(Public) });

    /// <summary> The free line is open to all; VIP lines need a valid VIP or SVIP, SVIP lines an SVIP. </summary>
    public Reply NodeInfo(string? token, int lineId)
    {
        if (lineId == _seed.FreeLine.Id) return Node(_seed.FreeLine);
        lock (_gate)
        {
            if (Authenticate(token, out var a) is { } denied) return denied;
            var needed = _seed.VipLines.Any(l => l.Id == lineId) ? 1 : _seed.SvipLines.Any(l => l.Id == lineId) ? 2 : 0;
            if (needed == 0) return new(NotFound, "No such line.");
            var level = a.ExpireTime is { } end && end > _time.GetUtcNow() ? a.Level : 0;
            return level >= needed
                ? Node(_seed.VipLines.Concat(_seed.SvipLines).First(l => l.Id == lineId))
                : new(Forbidden, "Upgrade your membership to use this line.");
        }
    }

    public Reply Products(string origin)
    {
        object Card(SeedProduct p) => new
        {
            p.Id, p.Name, p.Tips, p.Description, p.Price, p.Currency, p.OriginalPrice, p.UseDay, p.Enabled,
            p.IsPromotion, p.PromotionTitle, p.PromotionUseDay, PayUrl = $"{origin}/pay/{p.Id}",
        };
        return new(Ok, null, new { vip = _seed.VipProducts.Select(Card), svip = _seed.SvipProducts.Select(Card) });
    }

    /// <summary>
    /// The account's invite code and how many accounts registered with it; every referral adds to
    /// the daily free time sent as ex.recomm_interval.
    /// </summary>
    public Reply Share(string? token, string? language, string origin)
    {
        lock (_gate)
        {
            if (Authenticate(token, out var a) is { } denied) return denied;
            var texts = _seed.Share.Texts.GetValueOrDefault(language ?? "en") ?? _seed.Share.Texts["en"];
            var referrals = _accounts.Values.Count(x => x.InvitedBy == a.ShareCode);
            return new(Ok, null, new
            {
                url = $"{origin}{_seed.Conf.ShareUrl}?code={a.ShareCode}",
                code = a.ShareCode,
                content = texts.Content,
                rule = texts.Rule,
                score = 0,
                ex = new { recomm_num = referrals, recomm_interval = _seed.Share.BaseSeconds + referrals * _seed.Share.PerReferralSeconds },
            });
        }
    }

    public Reply SystemConf(string origin) => new(Ok, null, new
    {
        serverTime = _time.GetUtcNow().ToUnixTimeSeconds(),
        menuHomeUrl = origin + _seed.Conf.MenuHomeUrl,
        menuHelpUrl = origin + _seed.Conf.MenuHelpUrl,
        shareUrl = origin + _seed.Conf.ShareUrl,
        upgradeModel = _seed.Conf.UpgradeModel,
        upgradeTips = _seed.Conf.UpgradeTips,
        upgradeAction = origin + _seed.Conf.UpgradeAction,
        promotionPanelModel = _seed.Conf.PromotionPanelModel,
    });

    /// <summary> For tests only (payment is never taken here): makes the account a paying member. </summary>
    public void Upgrade(string account, int level, int days)
    {
        lock (_gate)
        {
            var a = _accounts[account];
            a.Level = level;
            a.ExpireTime = _time.GetUtcNow().AddDays(days);
            a.StartTime = _time.GetUtcNow().ToUnixTimeSeconds();
        }
    }

    private Account Add(string name, string password, string? invitedBy)
    {
        var a = new Account(name) { Password = password, InvitedBy = invitedBy, ShareCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)) };
        _accounts[name] = a;
        return a;
    }

    /// <summary> One token per account: signing in again makes the older token stale. </summary>
    private Reply SignIn(Account a)
    {
        foreach (var t in _tokens.Where(p => p.Value == a).Select(p => p.Key).ToList()) _tokens.Remove(t);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _tokens[token] = a;
        return new(Ok, null, Member(a, token));
    }

    /// <summary> No token asks for a login; a token that is no longer valid forces a logout. </summary>
    private Reply? Authenticate(string? token, out Account account)
    {
        account = null!;
        if (string.IsNullOrEmpty(token)) return new(LoginRequired, "Please log in.");
        if (!_tokens.TryGetValue(token, out var a)) return new(ForceLogout, "Your login is no longer valid.");
        account = a;
        return null;
    }

    private static object Member(Account a, string token)
        => new { token, username = a.Name, level = a.Level, expireTime = a.ExpireTime, startTime = a.StartTime };

    private static object Public(SeedLine l) => new { l.Id, l.Name, l.Tips, l.IconId, l.Enabled, l.CountryName, l.CountrySort };

    private static Reply Node(SeedLine l) => new(Ok, null, new { nodeId = l.Id, nodeData = l.NodeData });

    private sealed class Account(string name)
    {
        public string Name { get; } = name;
        public string Password { get; set; } = string.Empty;
        public int Level { get; set; }
        public DateTimeOffset? ExpireTime { get; set; }
        public long StartTime { get; set; }
        public string ShareCode { get; init; } = string.Empty;
        public string? InvitedBy { get; init; }
        public DateOnly? LastRewardDay { get; set; }
    }
}

/// <summary> The contents of seed.json; a missing field reads as its default. </summary>
public sealed record Seed(SeedLine FreeLine, List<SeedLine> VipLines, List<SeedLine> SvipLines, List<SeedProduct> VipProducts,
    List<SeedProduct> SvipProducts, SeedShare Share, int DailyRewardSeconds, int OtpLifetimeSeconds, SeedConf Conf,
    List<SeedAccount> Accounts)
{
    public static Seed Load(string path)
        => JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), JsonSerializerOptions.Web)
           ?? throw new InvalidDataException($"{path} holds no seed");
}

public sealed record SeedLine(int Id, string Name, string? Tips, int IconId, bool Enabled, string? CountryName, int CountrySort,
    string NodeData);

public sealed record SeedProduct(int Id, string Name, string? Tips, string? Description, decimal Price, string Currency,
    decimal OriginalPrice, int UseDay, bool Enabled, bool IsPromotion, string? PromotionTitle, int PromotionUseDay);

public sealed record SeedShare(int BaseSeconds, int PerReferralSeconds, Dictionary<string, SeedTexts> Texts);

public sealed record SeedTexts(string Content, string Rule);

public sealed record SeedConf(string MenuHomeUrl, string MenuHelpUrl, string ShareUrl, int UpgradeModel, string? UpgradeTips,
    string UpgradeAction, int PromotionPanelModel);

public sealed record SeedAccount(string Account, string Password);
