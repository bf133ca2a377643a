/*
 * Gives code running inside an ABP unit of work direct access to its Entity Framework Core
 * context, and wraps single writes so they are saved at once. Each "AndSaveSession" method first
 * stages the change through a DbSet or an ABP repository. It then reaches the DbContext behind
 * that set or repository through EF Core's service provider and calls SaveChangesAsync on it. The
 * load helpers take an expression naming a navigation and load it on demand through a context the
 * caller supplies, attaching the entity first when that context does not track it.
 */
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Peltafen.Compliance.EntityFrameworkCore
{
    /// <summary>
    /// Access to the unit of work's context, and the "AndSaveSession" writes that save it at once.
    /// </summary>
    public static class ComplianceDbContextExtensions
    {
        /// <summary>
        /// The unit of work must be an EfCoreUnitOfWork, because any other implementation makes the
        /// cast throw InvalidCastException. The context of the requested type is then taken from
        /// that unit of work.
        /// </summary>
        public static TDbContext GetDbContext<TDbContext>(this IActiveUnitOfWork unitOfWork)
            where TDbContext : DbContext
        {
            return ((EfCoreUnitOfWork)unitOfWork).GetOrCreateDbContext<TDbContext>();
        }

        public static async Task AddAndSaveSessionAsync<T>(this DbSet<T> set, T entity) where T : class
        {
            set.Add(entity);
            // SaveChangesAsync saves every pending change of the context that owns the set, not
            // only this entity, so anything staged earlier in that context is written too.
            await set.GetService<ICurrentDbContext>().Context.SaveChangesAsync();
        }

        public static async Task RemoveAndSaveSessionAsync<T>(this DbSet<T> set, T entity) where T : class
        {
            set.Remove(entity);
            await set.GetService<ICurrentDbContext>().Context.SaveChangesAsync();
        }

        public static async Task InsertAndSaveSessionAsync<TEntity, TKey>(this IRepository<TEntity, TKey> repository, TEntity entity)
            where TEntity : class, IEntity<TKey>
        {
            await repository.InsertAsync(entity);
            // Insert, update and delete each stage the change through the repository and then save
            // the whole context, so other pending changes are written with them.
            await SaveSessionAsync(repository);
        }

        public static async Task UpdateAndSaveSessionAsync<TEntity, TKey>(this IRepository<TEntity, TKey> repository, TEntity entity)
            where TEntity : class, IEntity<TKey>
        {
            await repository.UpdateAsync(entity);
            await SaveSessionAsync(repository);
        }

        public static async Task DeleteAndSaveSessionAsync<TEntity, TKey>(this IRepository<TEntity, TKey> repository, TEntity entity)
            where TEntity : class, IEntity<TKey>
        {
            await repository.DeleteAsync(entity);
            await SaveSessionAsync(repository);
        }

        public static Task EnsurePropertyLoadedAsync<TEntity, TKey, TProperty>(this IRepository<TEntity, TKey> repository, TEntity entity, Expression<Func<TEntity, TProperty>> property, Func<DbContext> dbContextFactory)
            where TEntity : class, IEntity<TKey>
            where TProperty : class
        {
            // The factory is called once per load. The lambda body must be a plain member access
            // such as e => e.Owner, as LoadNavigationAsync requires.
            return LoadNavigationAsync(dbContextFactory(), entity, property.Body);
        }

        public static Task EnsureCollectionLoadedAsync<TEntity, TKey, TProperty>(this IRepository<TEntity, TKey> repository, TEntity entity, Expression<Func<TEntity, IEnumerable<TProperty>>> collection, Func<DbContext> dbContextFactory)
            where TEntity : class, IEntity<TKey>
            where TProperty : class
        {
            return LoadNavigationAsync(dbContextFactory(), entity, collection.Body);
        }

        public static IQueryable<T> Include<T>(this IQueryable<T> source, string[] navigationPropertyPaths) where T : class
        {
            // Applies the string overload of Include once per path, in array order. An empty array
            // returns the query unchanged, and a null array makes Aggregate throw
            // ArgumentNullException.
            return navigationPropertyPaths.Aggregate(source, (query, path) => query.Include(path));
        }

        private static async Task LoadNavigationAsync<TEntity>(DbContext context, TEntity entity, Expression navigation) where TEntity : class
        {
            var entry = context.Entry(entity);
            // An untracked entity is attached first, so the context tracks it before loading into
            // it.
            if (entry.State == EntityState.Detached)
                context.Attach(entity);

            // The cast throws when the expression body is not a MemberExpression, and Navigation
            // throws when that member is not a navigation of the entity. Because of the IsLoaded
            // check, a second call does not query again.
            var member = entry.Navigation(((MemberExpression)navigation).Member.Name);
            if (!member.IsLoaded)
                await member.LoadAsync();
        }

        /// <summary>
        /// Saves the unit of work's context that the repository works on.
        /// </summary>
        private static Task SaveSessionAsync<TEntity, TKey>(IRepository<TEntity, TKey> repository) where TEntity : class, IEntity<TKey>
        {
            // GetAll must return a queryable that implements IInfrastructure<IServiceProvider>, as
            // a DbSet does, or the cast throws. The current context is read from those services
            // and saved.
            return ((IInfrastructure<IServiceProvider>)repository.GetAll()).GetService<ICurrentDbContext>().Context.SaveChangesAsync();
        }
    }
}
