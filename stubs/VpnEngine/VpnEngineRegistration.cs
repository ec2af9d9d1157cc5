// Registers the engine, TUN and route-table stand-ins beside AddInfrastructure (App and tests).
using MelmeVo.Core.Abstractions;
using Microsoft.Extensions.DependencyInjection;

namespace MelmeVo.Stubs.VpnEngine;

public static class VpnEngineRegistration
{
    public static IServiceCollection AddVpnEngineStandIn(this IServiceCollection services)
    {
        services.AddSingleton<ICoreController, CoreControllerStandIn>();
        services.AddSingleton<ITunManager, TunManagerStandIn>();
        services.AddSingleton<IRoutingManager, RoutingManagerStandIn>();
        return services;
    }
}
