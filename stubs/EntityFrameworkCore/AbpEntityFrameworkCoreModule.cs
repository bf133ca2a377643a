// Stand-in for Abp.EntityFrameworkCore (not served here): module registering the EF unit of work, context provider, contexts, repositories.
using System;
using System.Collections.Generic;
using System.Linq;
using Abp.Domain.Entities;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Modules;
using Abp.Reflection;
using Castle.MicroKernel.Registration;
using Microsoft.EntityFrameworkCore;

namespace Abp.EntityFrameworkCore
{
    /// <summary>
    /// Initialize registers EfCoreUnitOfWork as IUnitOfWork, IDbContextProvider&lt;&gt;, each AbpDbContext subclass
    /// (transient) and, per DbSet&lt;TEntity&gt;, IRepository&lt;TEntity, TKey&gt; (+ IRepository&lt;TEntity&gt; for int keys)
    /// unless already registered (so custom repositories go in PreInitialize). The application registers
    /// DbContextOptions&lt;TDbContext&gt; in the container in any phase before the first unit of work uses it.
    /// </summary>
    public class AbpEntityFrameworkCoreModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.IocContainer.Register(
                Component.For<IUnitOfWork, EfCoreUnitOfWork>().ImplementedBy<EfCoreUnitOfWork>().LifestyleTransient().IsDefault(),
                Component.For(typeof(IDbContextProvider<>)).ImplementedBy(typeof(UnitOfWorkDbContextProvider<>)).LifestyleTransient());

            var contextTypes = IocManager.Resolve<ITypeFinder>().Find(t =>
                t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && typeof(AbpDbContext).IsAssignableFrom(t));
            foreach (var contextType in contextTypes)
            {
                if (!IocManager.IsRegistered(contextType))
                {
                    IocManager.IocContainer.Register(Component.For(contextType).LifestyleTransient());
                }
                foreach (var property in contextType.GetProperties())
                {
                    var type = property.PropertyType;
                    if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(DbSet<>))
                    {
                        continue;
                    }
                    var entityType = type.GetGenericArguments()[0];
                    var keyType = entityType.GetInterfaces()
                        .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEntity<>))?.GetGenericArguments()[0];
                    if (keyType == null)
                    {
                        continue;
                    }
                    var services = new List<Type> { typeof(IRepository<,>).MakeGenericType(entityType, keyType) };
                    var implementation = typeof(EfCoreRepository<,,>).MakeGenericType(contextType, entityType, keyType);
                    if (keyType == typeof(int))
                    {
                        services.Add(typeof(IRepository<>).MakeGenericType(entityType));
                        implementation = typeof(EfCoreRepository<,>).MakeGenericType(contextType, entityType);
                    }
                    services.RemoveAll(s => IocManager.IsRegistered(s));
                    if (services.Count > 0)
                    {
                        IocManager.IocContainer.Register(Component.For(services).ImplementedBy(implementation).LifestyleTransient());
                    }
                }
            }
        }
    }
}
