using System;
using System.Threading;
using System.Threading.Tasks;
using MelmeVo.Core.Models;

namespace MelmeVo.Core.Abstractions
{
    /// <summary>
    /// 全系统当前会员的唯一来源。
    ///
    /// 写操作：返回**结果对象本身**（ResResult / bool）——禁止在会话层抛异常
    /// （FlowException 仅授权用于阻断型流程入口）。
    /// 线程模型：所有可 await 的变更方法必须通过 IDispatcher 在主上下文串行执行并自我限定；
    /// 参数传值，禁止 out/ref；禁止事件回调反向 await；订阅者禁止在回调内 Dispose 自身订阅；
    /// 禁止在事件回调上下文执行 FlowException 可终止的入口流程。
    /// </summary>
    public interface IMemberSession
    {
        /// <summary>只读快照（可为 null；离线快照仍算在线）。真值来自 Core 落盘。</summary>
        MemberInfo? Current { get; }

        /// <summary>
        /// This is expected to agree with Current?.IsLoggedIn, so an offline snapshot still counts
        /// as logged in.
        /// </summary>
        bool IsLoggedIn { get; }

        /// <summary>会员变化，参数为新值（登出时为 null）；UI 只刷新。</summary>
        event Action<MemberInfo?> Changed;

        /// <summary>需要强制重登（UA 失效 code=3/4）。旧 handler-list → 多播事件。</summary>
        event Action ForceLogoutRequested;

        /// <summary>端口实例内的会员会话代际；端口替换即切断。</summary>
        long Generation => 0;

        /// <summary>
        /// Call once at cold start, before any other member; it restores the persisted member into
        /// Current.
        /// </summary>
        Task InitAsync(CancellationToken ct = default);              // 冷启动：Restore

        /// <summary>
        /// Failures come back in the ResResult; check IsSuccess (code 200) instead of catching
        /// exceptions.
        /// </summary>
        Task<ResResult<MemberInfo>> LoginAsync(string account, string password, CancellationToken ct = default);
        Task<ResResult<MemberInfo>> LoginByOtpAsync(string phone, string otpCode, CancellationToken ct = default);
        Task<ResResult<MemberInfo>> RegisterAsync(string account, string password, string inviteCode, CancellationToken ct = default);

        /// <summary>走远程 logout + 本地先清空 + 发 Changed(null)。绝不抛出。</summary>
        Task LogoutAsync(CancellationToken ct = default);

        /// <summary>
        /// Per the cache policy, a stale member may be served while the refresh is still running.
        /// </summary>
        Task RefreshAsync(CancellationToken ct = default); // 显式刷新（缓存 SWR）

        /// <summary>强制重登（由 ForceLogoutRequested 触发后调用）。本地回到 Visitor 待登。</summary>
        void ForceLogout();
    }
}
