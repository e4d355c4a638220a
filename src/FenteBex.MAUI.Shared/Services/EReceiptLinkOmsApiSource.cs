/*
 * Resolves the API service for an application type, turning any exception from the factory into
 * null.
 */
using FenteBex.MAUI.Shared.ExternalApi.Factories;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.Printers;

namespace FenteBex.MAUI.Shared.Services
{
    internal sealed class EReceiptLinkOmsApiSource(ApiServiceFactory factory) : IEReceiptLinkOmsApiSource
    {
        public IOmsAPI Get(ApplicationType type)
        {
            try { return factory.GetApiService(type); }
            catch (Exception) { return null; }
        }
    }
}
