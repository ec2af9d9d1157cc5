using System.Globalization;
using MelmeVo.App.Localization;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Models;

namespace MelmeVo.App.Services;

/// <summary> What to tell the user about a failed request: the local codes in words, else the server's message. </summary>
public static class ApiErrorText
{
    public static string For<T>(ResResult<T> result) => result.Code switch
    {
        ApiCodes.NetworkError => Loc.S("error_network"),
        ApiCodes.DecodeError => Loc.S("error_decode"),
        _ => string.IsNullOrWhiteSpace(result.Msg)
            ? string.Format(CultureInfo.CurrentCulture, Loc.S("error_server"), result.Code)
            : result.Msg,
    };
}
