namespace MelmeVo.Core.Abstractions;

/// <summary>
/// Negative codes are made locally; positive ones come from the backend, with Ok meaning success.
/// </summary>
public static class ApiCodes
{
    /// <summary>
    /// 本地合成码 -- 网络不通/请求异常, 未拿到后端回包。
    /// </summary>
    public const int NetworkError = -1;

    /// <summary> 本地合成码 -- 请求已成功但响应无法解析。 </summary>
    public const int DecodeError = -2;

    /// <summary> 强制登出。收到此 code 必须立即清本地凭据 + 跳登录页。 </summary>
    public const int ForceLogout = 6666;

    /// <summary> 成功。 </summary>
    public const int Ok = 200;
}
