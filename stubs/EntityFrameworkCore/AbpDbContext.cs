// Stand-in for Abp.EntityFrameworkCore (not served here): AbpDbContext with ABP auditing and data filters.
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Abp.Domain.Uow;
using Abp.Runtime.Session;
using Abp.Timing;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;

namespace Abp.EntityFrameworkCore
{
    /// <summary>
    /// ISoftDelete/IMustHaveTenant filters are added at model finalizing, so where (or whether) a derived OnModelCreating
    /// calls the base does not matter; an overriding ConfigureConventions must call the base.
    /// </summary>
    public abstract class AbpDbContext : DbContext
    {
        public const string QueryFilterName = "AbpDataFilters";

        protected AbpDbContext(DbContextOptions options)
            : base(options)
        {
        }

        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;

        public ICurrentUnitOfWorkProvider CurrentUnitOfWorkProvider { get; set; }

        protected IActiveUnitOfWork CurrentUnitOfWork => CurrentUnitOfWorkProvider?.Current;

        protected virtual bool IsSoftDeleteFilterEnabled => CurrentUnitOfWork?.IsFilterEnabled(AbpDataFilters.SoftDelete) ?? true;

        protected virtual bool IsMustHaveTenantFilterEnabled =>
            CurrentTenantId != null && (CurrentUnitOfWork?.IsFilterEnabled(AbpDataFilters.MustHaveTenant) ?? true);

        protected virtual int? CurrentTenantId => CurrentUnitOfWork != null ? CurrentUnitOfWork.GetTenantId() : AbpSession.TenantId;

        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            base.ConfigureConventions(configurationBuilder);
            configurationBuilder.Conventions.Add(_ => new FilterConvention(this));
        }

        public override int SaveChanges(bool acceptAllChangesOnSuccess)
        {
            ApplyAbpConcepts();
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            ApplyAbpConcepts();
            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }

        protected virtual void ApplyAbpConcepts()
        {
            var userId = AbpSession.UserId;
            // This stub applies only audit fields and soft delete; ABP's own AbpDbContext also
            // publishes entity change events on save, which this stub does not.
            foreach (var entry in ChangeTracker.Entries().ToList())
            {
                var entity = entry.Entity;
                if (entry.State == EntityState.Added)
                {
                    if (entity is IHasCreationTime created && created.CreationTime == default)
                    {
                        created.CreationTime = Clock.Now;
                    }
                    if (entity is ICreationAudited creationAudited && creationAudited.CreatorUserId == null)
                    {
                        creationAudited.CreatorUserId = userId;
                    }
                    if (entity is IMustHaveTenant mustHaveTenant && mustHaveTenant.TenantId == 0)
                    {
                        // With no current tenant, this stub leaves TenantId at 0, while ABP throws
                        // an exception for an IMustHaveTenant entity it cannot give a tenant.
                        mustHaveTenant.TenantId = CurrentTenantId ?? 0;
                    }
                    continue;
                }
                if (entry.State == EntityState.Deleted && entity is ISoftDelete softDelete)
                {
                    entry.State = EntityState.Modified;
                    softDelete.IsDeleted = true;
                    if (entity is IHasDeletionTime hasDeletionTime)
                    {
                        hasDeletionTime.DeletionTime = Clock.Now;
                    }
                    if (entity is IDeletionAudited deletionAudited)
                    {
                        deletionAudited.DeleterUserId = userId;
                    }
                }
                if (entry.State == EntityState.Modified)
                {
                    if (entity is IHasModificationTime modified)
                    {
                        modified.LastModificationTime = Clock.Now;
                    }
                    if (entity is IModificationAudited modificationAudited)
                    {
                        modificationAudited.LastModifierUserId = userId;
                    }
                }
            }
        }

        /// <summary>Members are read from this context; EF Core swaps in the querying context and parameterizes them.</summary>
        protected virtual LambdaExpression CreateFilterExpression(Type entityType)
        {
            var e = Expression.Parameter(entityType, "e");
            Expression body = null;
            if (typeof(ISoftDelete).IsAssignableFrom(entityType))
            {
                body = Expression.OrElse(Not(nameof(IsSoftDeleteFilterEnabled)), Expression.Not(Expression.Property(e, nameof(ISoftDelete.IsDeleted))));
            }
            // Only ISoftDelete and IMustHaveTenant get filters in this stub; ABP also filters
            // IMayHaveTenant entities by the current tenant.
            if (typeof(IMustHaveTenant).IsAssignableFrom(entityType))
            {
                var tenantId = Expression.Convert(Expression.Property(e, nameof(IMustHaveTenant.TenantId)), typeof(int?));
                Expression tenant = Expression.OrElse(Not(nameof(IsMustHaveTenantFilterEnabled)), Expression.Equal(tenantId, Member(nameof(CurrentTenantId))));
                body = body == null ? tenant : Expression.AndAlso(body, tenant);
            }
            return body == null ? null : Expression.Lambda(body, e);
        }

        private Expression Member(string name)
        {
            var property = typeof(AbpDbContext).GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic);
            return Expression.Property(Expression.Constant(this), property);
        }

        private Expression Not(string name)
        {
            return Expression.Not(Member(name));
        }

        private sealed class FilterConvention : IModelFinalizingConvention
        {
            private readonly AbpDbContext _context;

            public FilterConvention(AbpDbContext context)
            {
                _context = context;
            }

            public void ProcessModelFinalizing(IConventionModelBuilder modelBuilder, IConventionContext<IConventionModelBuilder> context)
            {
                foreach (var entityType in modelBuilder.Metadata.GetEntityTypes().ToList())
                {
                    if (entityType.BaseType != null)
                    {
                        continue;
                    }
                    var filter = _context.CreateFilterExpression(entityType.ClrType);
                    if (filter != null)
                    {
                        entityType.Builder.HasQueryFilter(QueryFilterName, filter);
                    }
                }
            }
        }
    }
}
