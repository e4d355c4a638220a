using Microsoft.EntityFrameworkCore;

namespace FenteBex.MAUI.Shared.Data;

/// <summary>
/// Wrapper that lets a factory of a generic type (e.g. SqlServerApplicationDbContext)
/// be used in components that require IDbContextFactory&lt;ApplicationDbContext&gt;.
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
        // T derives from ApplicationDbContext, so the inner context is returned as is; each call
        // returns a new context from the inner factory, which the caller must dispose.
        return _innerFactory.CreateDbContext();
    }
}
