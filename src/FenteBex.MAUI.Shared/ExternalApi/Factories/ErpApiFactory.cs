/*
 * Maps a selected ERP provider to its API implementation, resolved from the injected service
 * provider.
 */
using System;
using FenteBex.MAUI.Shared.ExternalApi.Implementations;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.Printers;
using Microsoft.Extensions.DependencyInjection;

namespace FenteBex.MAUI.Shared.ExternalApi.Factories
{
    public class ErpApiFactory(IServiceProvider provider)
    {

        private readonly IServiceProvider _provider = provider;

        /// <summary>
        /// Each listed provider resolves its concrete class through GetRequiredService, which
        /// throws if that class is not registered. Any other enum value falls to the discard arm
        /// and returns null, so callers must check for null.
        /// </summary>
        public virtual IErpAPI? GetApiService(ErpProviderType selectedProvider)
            => selectedProvider switch
            {
                ErpProviderType.Subiekt => _provider.GetRequiredService<SubiektOMSApi>(),
                ErpProviderType.Nexo => _provider.GetRequiredService<NexoOMSApi>(),
                ErpProviderType.Optima => _provider.GetRequiredService<OptimaOMSApi>(),
                _ => null,
            };
    }
}
