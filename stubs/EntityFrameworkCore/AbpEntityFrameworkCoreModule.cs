// Stand-in for Abp.EntityFrameworkCore (not served here): module registering the EF unit of work, context provider, contexts, repositories.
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
    /// (transient) and, per DbSet&lt;TEntity&gt;, IRepository&lt;TEntity, TKey&gt;. The application registers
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
                IocManager.IocContainer.Register(Component.For(contextType).LifestyleTransient());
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
                    IocManager.IocContainer.Register(Component.For(typeof(IRepository<,>).MakeGenericType(entityType, keyType))
                        .ImplementedBy(typeof(EfCoreRepository<,,>).MakeGenericType(contextType, entityType, keyType)).LifestyleTransient());
                }
            }
        }
    }
}
