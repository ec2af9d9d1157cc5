/*
 * Adds a Component property holding the last dot-separated part of a log event's SourceContext, so
 * "MelmeVo.App.Services.NoticeService" becomes "NoticeService" for the file output template.
 */
using MelmeVo.App.ViewModels;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using MelmeVo.App.Localization;
using MelmeVo.App.Services;
using MelmeVo.App.Views;
using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Models;
using MelmeVo.Infrastructure;
using MelmeVo.Infrastructure.Common;
using MelmeVo.Infrastructure.Proxy;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace MelmeVo.App;

public sealed class ShortSourceContextEnricher : Serilog.Core.ILogEventEnricher
{
    public void Enrich(Serilog.Events.LogEvent logEvent, Serilog.Core.ILogEventPropertyFactory factory)
    {
        if (logEvent.Properties.TryGetValue("SourceContext", out var p) && p is Serilog.Events.ScalarValue sv && sv.Value is string full && full.Length > 0)
        {
            // With no dot, LastIndexOf gives -1, so the slice starts at 0 and keeps the whole
            // name; AddPropertyIfAbsent keeps any Component already set.
            var dot = full.LastIndexOf('.');
            logEvent.AddPropertyIfAbsent(factory.CreateProperty("Component", full[(dot + 1)..]));
        }
    }
}
