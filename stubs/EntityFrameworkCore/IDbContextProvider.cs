// Stand-in for Abp.EntityFrameworkCore (not served here): IDbContextProvider, its unit-of-work implementation.
using System;
using System.Threading.Tasks;
using Abp.Domain.Uow;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore
{
    public interface IDbContextProvider<TDbContext>
        where TDbContext : DbContext
    {
        TDbContext GetDbContext();

        TDbContext GetDbContext(MultiTenancySides? multiTenancySide);

        Task<TDbContext> GetDbContextAsync();

        Task<TDbContext> GetDbContextAsync(MultiTenancySides? multiTenancySide);
    }

    /// <summary>Returns the current unit of work's context (one per unit of work and context type).</summary>
    public class UnitOfWorkDbContextProvider<TDbContext> : IDbContextProvider<TDbContext>
        where TDbContext : DbContext
    {
        private readonly ICurrentUnitOfWorkProvider _currentUnitOfWorkProvider;

        public UnitOfWorkDbContextProvider(ICurrentUnitOfWorkProvider currentUnitOfWorkProvider)
        {
            _currentUnitOfWorkProvider = currentUnitOfWorkProvider;
        }

        public TDbContext GetDbContext() => (_currentUnitOfWorkProvider.Current as EfCoreUnitOfWork ?? throw new InvalidOperationException("There is no current unit of work.")).GetOrCreateDbContext<TDbContext>();

        /// <summary>
        /// The tenancy side is ignored here; Abp.EntityFrameworkCore passes it on to the unit of
        /// work, which uses it to resolve the connection string.
        /// </summary>
        public TDbContext GetDbContext(MultiTenancySides? multiTenancySide) => GetDbContext();

        public Task<TDbContext> GetDbContextAsync() => Task.FromResult(GetDbContext());

        public Task<TDbContext> GetDbContextAsync(MultiTenancySides? multiTenancySide) => Task.FromResult(GetDbContext());
    }
}
