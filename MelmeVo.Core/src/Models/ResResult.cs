/*
 * Wraps a response's code, message and data, together with where the value came from and a receive
 * sequence number. RemoteRequestSequence hands out those numbers for the whole process.
 */
using System.Threading;
using MelmeVo.Core.Abstractions;

namespace MelmeVo.Core.Models
{
    /// <summary>
    /// API 响应封装
    /// </summary>
    public class ResResult<T>
    {
        public int Code { get; set; }
        public string? Msg { get; set; }
        public T? Data { get; set; }

        /// <summary>网络结果语义（缓存命中 / 离线回退等）—— 供各模块做离线感知判断。</summary>
        public CacheValueSource Source { get; set; }

        /// <summary>远程响应在客户端的接收序号。不是端口实例代际，也不是协议字段。</summary>
        public long RequestSequence { get; set; }

        /// <summary>code == 200 表示业务成功</summary>
        public bool IsSuccess => Code == ApiCodes.Ok;
    }

    /// <summary>无数据泛型响应</summary>
    public class ResResult : ResResult<object> { }

    /// <summary>
    /// 全局远程接收序列。只用于 stale 判定，禁止注入会话层或丢弃响应。
    /// </summary>
    public static class RemoteRequestSequence
    {
        private static long _value;

        /// <summary>
        /// A volatile read returns the latest value without taking a new number. It is 0 until Next
        /// has been called.
        /// </summary>
        public static long Current => Volatile.Read(ref _value);

        /// <summary>
        /// Interlocked.Increment gives each concurrent caller its own increasing value, and the
        /// first call returns 1.
        /// </summary>
        public static long Next()
            => Interlocked.Increment(ref _value);
    }
}
