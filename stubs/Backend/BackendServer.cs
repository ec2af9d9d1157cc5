// Stand-in for the MelmeVo backend server, which cannot be had here: the same HTTP API the App's
// ApiClient calls, answered from BackendState in memory. Settings: Urls (where it listens), Seed
// (the data file, seed.json beside the program by default) and SmsLog (the file one-time codes are
// written to, sms.log beside the program by default).
using System.Net;

namespace MelmeVo.Stubs.Backend;

public static class BackendServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        var seed = Seed.Load(config["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
        var smsLog = config["SmsLog"] ?? Path.Combine(AppContext.BaseDirectory, "sms.log");
        builder.Services.AddSingleton(sp => new BackendState(seed, smsLog, TimeProvider.System, sp.GetRequiredService<ILogger<BackendState>>()));
        var app = builder.Build();
        var state = app.Services.GetRequiredService<BackendState>();

        static string? Token(HttpRequest r)
            => r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..] : null;
        static string Origin(HttpRequest r) => $"{r.Scheme}://{r.Host}";

        app.MapPost("/api/member/register", (RegisterBody b) => state.Register(b.Account, b.Password, b.InviteCode));
        app.MapPost("/api/member/login", (LoginBody b) => state.Login(b.Account, b.Password));
        app.MapPost("/api/member/otp", (OtpBody b) => state.SendOtp(b.Mobile));
        app.MapPost("/api/member/login-otp", (OtpLoginBody b) => state.LoginByOtp(b.Phone, b.Code));
        app.MapPost("/api/member/password", (HttpRequest r, PasswordBody b) => state.ChangePassword(Token(r), b.OldPassword, b.NewPassword, b.ConfirmPassword));
        app.MapPost("/api/member/delete", (HttpRequest r, DeleteBody b) => state.DeleteAccount(Token(r), b.Password));
        app.MapPost("/api/member/logout", (HttpRequest r) => state.Logout(Token(r)));
        app.MapGet("/api/member/info", (HttpRequest r) => state.MemberInfo(Token(r)));
        app.MapGet("/api/member/share", (HttpRequest r, string? lang) => state.Share(Token(r), lang, Origin(r)));
        app.MapPost("/api/reward/daily", (HttpRequest r) => state.ClaimDailyReward(Token(r)));
        app.MapGet("/api/line/list", () => state.Lines());
        app.MapGet("/api/line/node", (HttpRequest r, int id) => state.NodeInfo(Token(r), id));
        app.MapGet("/api/product/list", (HttpRequest r) => state.Products(Origin(r)));
        app.MapGet("/api/system/conf", (HttpRequest r) => state.SystemConf(Origin(r)));
        // The pay page never takes a payment: the account stays unpaid.
        app.MapGet("/pay/{id:int}", (int id) => Html("Payment", $"Product {id}: unpaid. This stand-in takes no payments."));
        app.MapGet("/page/{*name}", (string name) => Html(name, $"The {name} page of the stand-in backend."));
        return app;
    }

    private static IResult Html(string title, string text)
        => Results.Content($"<!doctype html><title>{WebUtility.HtmlEncode(title)}</title><p>{WebUtility.HtmlEncode(text)}</p>", "text/html");

    private sealed record RegisterBody(string? Account, string? Password, string? InviteCode);
    private sealed record LoginBody(string? Account, string? Password);
    private sealed record OtpBody(string? Mobile);
    private sealed record OtpLoginBody(string? Phone, string? Code);
    private sealed record PasswordBody(string? OldPassword, string? NewPassword, string? ConfirmPassword);
    private sealed record DeleteBody(string? Password);
}
