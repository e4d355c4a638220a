using System;
using FenteBex.MAUI.Shared.ExternalApi.Implementations;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.Printers;
using Microsoft.Extensions.DependencyInjection;

namespace FenteBex.MAUI.Shared.ExternalApi.Factories
{
    /// <summary>
    /// Picks the client of the chosen sales platform (OMS) out of the service provider.
    /// </summary>
    public class ApiServiceFactory(IServiceProvider provider)
    {
        private readonly IServiceProvider _provider = provider;

        /// <summary>
        /// Any other value falls back to Sellasist. GetRequiredService throws
        /// InvalidOperationException when the chosen client is not registered.
        /// </summary>
        public virtual IOmsAPI GetApiService(ApplicationType selectedType)
            => selectedType switch
            {
                ApplicationType.Baselinker => _provider.GetRequiredService<BaselinkerOMSApi>(),
                ApplicationType.Apilo => _provider.GetRequiredService<ApiloOMSApi>(),
                _ => GetSellasistApi(),
            };

        /// <summary>
        /// This is internal so code in this assembly can ask for the Sellasist client directly.
        /// </summary>
        internal SellasistOMSApi GetSellasistApi() => _provider.GetRequiredService<SellasistOMSApi>();
    }
}
