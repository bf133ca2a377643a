// Stand-in for Abp.EntityFrameworkCore (not served here): generic repository over the current unit of work's DbContext.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore
{
    public class EfCoreRepository<TDbContext, TEntity, TPrimaryKey> : AbpRepositoryBase<TEntity, TPrimaryKey>, ISupportsExplicitLoading<TEntity, TPrimaryKey>
        where TDbContext : DbContext
        where TEntity : class, IEntity<TPrimaryKey>
    {
        private readonly IDbContextProvider<TDbContext> _dbContextProvider;

        public EfCoreRepository(IDbContextProvider<TDbContext> dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
        }

        public virtual TDbContext Context => _dbContextProvider.GetDbContext(MultiTenancySide);

        public virtual DbSet<TEntity> Table => Context.Set<TEntity>();

        public override IQueryable<TEntity> GetAll() => Table;

        public override Task<IQueryable<TEntity>> GetAllAsync() => Task.FromResult(GetAll());

        public override TEntity Insert(TEntity entity) => Table.Add(entity).Entity;

        public override Task<TEntity> InsertAsync(TEntity entity) => Task.FromResult(Insert(entity));

        /// <summary>Saves when the key is store-generated (the base would return the default key).</summary>
        public override async Task<TPrimaryKey> InsertAndGetIdAsync(TEntity entity)
        {
            Insert(entity);
            if (entity.IsTransient())
            {
                await Context.SaveChangesAsync();
            }
            return entity.Id;
        }

        public override TPrimaryKey InsertAndGetId(TEntity entity) => InsertAndGetIdAsync(entity).GetAwaiter().GetResult();

        public override TEntity Update(TEntity entity)
        {
            AttachIfNot(entity);
            Context.Entry(entity).State = EntityState.Modified;
            return entity;
        }

        public override Task<TEntity> UpdateAsync(TEntity entity) => Task.FromResult(Update(entity));

        public override void Delete(TEntity entity)
        {
            AttachIfNot(entity);
            Table.Remove(entity);
        }

        public override void Delete(TPrimaryKey id)
        {
            var entity = Table.Local.FirstOrDefault(e => EqualityComparer<TPrimaryKey>.Default.Equals(e.Id, id)) ?? FirstOrDefault(id);
            if (entity != null)
            {
                Delete(entity);
            }
        }

        public Task EnsureCollectionLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, IEnumerable<TProperty>>> collectionExpression, CancellationToken cancellationToken)
            where TProperty : class
        {
            AttachIfNot(entity);
            return Context.Entry(entity).Collection(collectionExpression).LoadAsync(cancellationToken);
        }

        public void EnsureCollectionLoaded<TProperty>(TEntity entity, Expression<Func<TEntity, IEnumerable<TProperty>>> collectionExpression, CancellationToken cancellationToken)
            where TProperty : class => EnsureCollectionLoadedAsync(entity, collectionExpression, cancellationToken).GetAwaiter().GetResult();

        public Task EnsurePropertyLoadedAsync<TProperty>(TEntity entity, Expression<Func<TEntity, TProperty>> propertyExpression, CancellationToken cancellationToken)
            where TProperty : class
        {
            AttachIfNot(entity);
            return Context.Entry(entity).Reference(propertyExpression).LoadAsync(cancellationToken);
        }

        public void EnsurePropertyLoaded<TProperty>(TEntity entity, Expression<Func<TEntity, TProperty>> propertyExpression, CancellationToken cancellationToken)
            where TProperty : class => EnsurePropertyLoadedAsync(entity, propertyExpression, cancellationToken).GetAwaiter().GetResult();

        protected void AttachIfNot(TEntity entity)
        {
            if (Context.Entry(entity).State == EntityState.Detached)
            {
                Table.Attach(entity);
            }
        }
    }

    /// <summary>Repository for entities with an int key (also serves IRepository&lt;TEntity&gt;).</summary>
    public class EfCoreRepository<TDbContext, TEntity> : EfCoreRepository<TDbContext, TEntity, int>, IRepository<TEntity>
        where TDbContext : DbContext
        where TEntity : class, IEntity<int>
    {
        public EfCoreRepository(IDbContextProvider<TDbContext> dbContextProvider)
            : base(dbContextProvider)
        {
        }
    }
}
