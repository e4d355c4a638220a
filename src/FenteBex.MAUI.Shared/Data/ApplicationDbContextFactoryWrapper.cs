using Microsoft.EntityFrameworkCore;

namespace FenteBex.MAUI.Shared.Data;

/// <summary>
/// Wrapper koji omogućava factory generic tipu (npr. SqlServerApplicationDbContext)
/// da se koristi u komponentama koje zahtevaju IDbContextFactory&lt;ApplicationDbContext&gt;.
/// </summary>
internal partial class ApplicationDbContextFactoryWrapper<T> : IDbContextFactory<ApplicationDbContext> where T : ApplicationDbContext
{
    private readonly IDbContextFactory<T> _innerFactory;

    public ApplicationDbContextFactoryWrapper(IDbContextFactory<T> innerFactory)
    {
        _innerFactory = innerFactory;
    }

    public ApplicationDbContext CreateDbContext()
    {
        // The cast always succeeds because T derives from ApplicationDbContext; each call returns
        // a new context from the inner factory, which the caller must dispose.
        return (ApplicationDbContext)_innerFactory.CreateDbContext();
    }
}
