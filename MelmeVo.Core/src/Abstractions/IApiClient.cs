/*
 * Declares the backend calls: password and OTP login, registration, password change, account
 * deletion, logout, OTP sending, the line and product catalogs, share details, member info, the
 * daily reward and per-line node configuration. Every call is asynchronous, takes an optional
 * cancellation token, and returns a ResResult, typed where the call yields data.
 */
using MelmeVo.Core.Models;

namespace MelmeVo.Core.Abstractions;

/// <summary> 后端接口客户端。 </summary>
public interface IApiClient
{
    /// <summary>
    /// Login, OTP login and registration all yield MemberInfo, so callers handle the signed-in
    /// member the same way whichever path was used.
    /// </summary>
    Task<ResResult<MemberInfo>> LoginAsync(string username, string password, CancellationToken ct = default);
    Task<ResResult<MemberInfo>> LoginByOtpAsync(string phone, string otpCode, CancellationToken ct = default);
    Task<ResResult<MemberInfo>> RegisterAsync(string account, string password, string inviteCode, CancellationToken ct = default);
    Task<ResResult> ChangePasswordAsync(string oldPassword, string newPassword, string confirmPassword, CancellationToken ct = default);
    Task<ResResult> DeleteAccountAsync(string password, CancellationToken ct = default);
    Task<ResResult> LogoutAsync(CancellationToken ct = default);
    Task<ResResult> SendOtpAsync(string mobile, CancellationToken ct = default);
    Task<ResResult<LineCatalog>> GetLineListAsync(CancellationToken ct = default);
    Task<ResResult<ProductCatalog>> GetProductListAsync(CancellationToken ct = default);
    Task<ResResult<ShareDetails>> GetShareInfoAsync(string? language = null, CancellationToken ct = default);
    Task<ResResult<MemberInfo>> GetMemberInfoAsync(CancellationToken ct = default);
    Task<ResResult<DailyReward>> ClaimDailyRewardAsync(CancellationToken ct = default);
    /// <summary>
    /// Node configuration is requested for a single line, chosen by its integer id.
    /// </summary>
    Task<ResResult<NodeConfig>> GetNodeInfoAsync(int lineId, CancellationToken ct = default);
    /// <summary>
    /// The start-up configuration; IAppBootstrap reads it at start and on every refresh.
    /// </summary>
    Task<ResResult<SystemConf>> GetSystemConfAsync(CancellationToken ct = default);
}
