// Stand-in for Abp.EntityFrameworkCore (not served here): unit of work owning one DbContext per context type (no transactions).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Abp.Domain.Uow;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore
{
    public class EfCoreUnitOfWork : UnitOfWorkBase
    {
        private readonly IIocResolver _iocResolver;
        private readonly Dictionary<Type, DbContext> _dbContexts = new Dictionary<Type, DbContext>();

        public EfCoreUnitOfWork(IIocResolver iocResolver, IConnectionStringResolver connectionStringResolver,
            IUnitOfWorkDefaultOptions defaultOptions, IUnitOfWorkFilterExecuter filterExecuter)
            : base(connectionStringResolver, defaultOptions, filterExecuter)
        {
            _iocResolver = iocResolver;
        }

        /// <summary>Resolves the context from the container on first use.</summary>
        public virtual TDbContext GetOrCreateDbContext<TDbContext>()
            where TDbContext : DbContext
        {
            // Contexts are cached by type alone and the connection string resolver is only handed
            // to the base; Abp.EntityFrameworkCore keys each cached context by its type and
            // resolved connection string.
            if (_dbContexts.TryGetValue(typeof(TDbContext), out var context))
            {
                return (TDbContext)context;
            }
            var created = _iocResolver.Resolve<TDbContext>();
            _dbContexts[typeof(TDbContext)] = created;
            return created;
        }

        public override void SaveChanges()
        {
            foreach (var context in _dbContexts.Values.ToList())
            {
                context.SaveChanges();
            }
        }

        public override async Task SaveChangesAsync()
        {
            foreach (var context in _dbContexts.Values.ToList())
            {
                await context.SaveChangesAsync();
            }
        }

        protected override void CompleteUow() => SaveChanges();

        protected override Task CompleteUowAsync() => SaveChangesAsync();

        protected override void DisposeUow()
        {
            foreach (var context in _dbContexts.Values)
            {
                _iocResolver.Release(context);
            }
            _dbContexts.Clear();
        }
    }
}
