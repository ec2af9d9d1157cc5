namespace MelmeVo.Core.Abstractions;

/// <summary>
/// 安全存储抽象。<b>Token / UserName 经此写入/读取</b>, 由平台适配器决定真实后端。
/// </summary>
public interface ISecureStore
{
    /// <summary> 读取安全键值。键不存在或解密/读取失败时返回 null。 </summary>
    string? Get(string key);

    /// <summary> 写入安全键值。 </summary>
    void Set(string key, string value);

    /// <summary> 删除安全键值（注销 / 清除本地账号时调用）。 </summary>
    void Remove(string key);
}
