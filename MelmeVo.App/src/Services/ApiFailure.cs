/*
 * Exception carrying one string as both its Message and UserText.
 */
namespace MelmeVo.App.Services;

public sealed class ApiFailure : Exception
{
    public ApiFailure(string userText) : base(userText) => UserText = userText;
    public string UserText { get; }
}
