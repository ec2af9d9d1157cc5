using MelmeVo.Core.Abstractions;
using MelmeVo.Core.Timing;
using MelmeVo.Infrastructure.Common;
using MelmeVo.Infrastructure.Proxy;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MelmeVo.Infrastructure;

public static class DependencyInjection
{
    /// <summary>
    /// Registers an implementation of every Core abstraction the App resolves, and the Core
    /// coordinators over them, all as singletons. The engine, TUN adapter and route table
    /// (ICoreController, ITunManager, IRoutingManager) are registered by the caller.
    /// useMockBackend is kept for the App's call and changes nothing: every run talks to the backend
    /// that configuration names.
    /// </summary>
    public static IServiceCollection AddInfrastructure(IServiceCollection services, bool useMockBackend)
    {
        // Registered so that time-dependent services take a TimeProvider, which tests can replace.
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton(sp =>
        {
            // GetService, not GetRequiredService: with no IConfiguration registered, AppPaths'
            // folders are used.
            var configuration = sp.GetService<IConfiguration>();
            return new AppFolders(configuration?["DataDir"] ?? AppPaths.DataDir, configuration?["LogDir"] ?? AppPaths.LogDir);
        });
        services.AddSingleton<BusinessEvents>();

        // Two JsonFileStore instances over separate files, so writing one never touches the other.
        services.AddSingleton<IBusinessStateStore>(sp => new JsonFileStore(Path.Combine(sp.GetRequiredService<AppFolders>().DataDir, "state.json")));
        services.AddSingleton<ISecureStore>(sp => new JsonFileStore(Path.Combine(sp.GetRequiredService<AppFolders>().DataDir, "secure.json")));
        services.AddSingleton<ITwoLevelCache>(sp => new TwoLevelCache(
            Path.Combine(sp.GetRequiredService<AppFolders>().DataDir, "cache"), sp.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IDeviceId, DeviceId>();
        services.AddSingleton<IRouteMode, RouteMode>();
        services.AddSingleton<ILanguageState, LanguageState>();
        services.AddSingleton<IClockGuardState, ClockGuardState>();
        services.AddSingleton<IAppLinks, AppLinks>();
        services.AddSingleton<IUpgradeNotifier, UpgradeNotifier>();
        // One SettingsRepository instance serves both interfaces, so they share its state. Mapping
        // each interface to the type directly would create two instances.
        services.AddSingleton<SettingsRepository>();
        services.AddSingleton<ISettingsRepository>(sp => sp.GetRequiredService<SettingsRepository>());
        services.AddSingleton<IRecommendationStore>(sp => sp.GetRequiredService<SettingsRepository>());

        // ApiClient must stay a singleton. MemberSession subscribes to its ForceLogoutReceived
        // event once, in its constructor.
        services.AddSingleton<IApiClient, ApiClient>();
        services.AddSingleton<IMemberSession, MemberSession>();
        services.AddSingleton<ILineRepository, LineRepository>();
        services.AddSingleton<IProductRepository, ProductRepository>();
        services.AddSingleton<IShareRepository, ShareRepository>();
        services.AddSingleton<IAppBootstrap, AppBootstrap>();
        services.AddSingleton<IConnectionManager, ConnectionManager>();
        services.AddSingleton<IDiagnostics, Diagnostics>();

        // Coordinators are registered by concrete type, so they are resolved by that type.
        services.AddSingleton<TimeStateService>();
        services.AddSingleton<HomeTimeCoordinator>();
        services.AddSingleton<RecommendationStateCoordinator>();
        services.AddSingleton<PromotionCoordinator>();
        services.AddSingleton<PurchaseFollowUpCoordinator>();
        return services;
    }
}
