using System;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Auditing;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Modules;
using Abp.Net.Mail;
using Abp.Runtime.Validation;
using Abp.TestBase;
using Castle.MicroKernel.Registration;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.RoModule;
using Peltafen.Compliance.Web;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// The host's module graph without the web layer, over an in-memory SQLite database.
    /// </summary>
    [DependsOn(typeof(RoApplicationModule), typeof(AbpTestBaseModule))]
    public class RoTestModule : AbpModule
    {
        private SqliteConnection _connection;

        public override void PreInitialize()
        {
            Configuration.MultiTenancy.IsEnabled = true;
            Configuration.ReplaceService<IEmailSender, NullEmailSender>(DependencyLifeStyle.Transient);

            // HostTests' AddAbp empties ABP's static conventional selectors for the whole process: put
            // ABP's defaults back, so unit of work, validation and auditing still intercept the services.
            Func<Type, bool> appService = t => typeof(IApplicationService).IsAssignableFrom(t);
            if (Configuration.UnitOfWork.ConventionalUowSelectors.Count == 0)
                Configuration.UnitOfWork.ConventionalUowSelectors.Add(t => appService(t) || typeof(IRepository).IsAssignableFrom(t));
            foreach (var selectors in new[] { IocManager.Resolve<IAbpValidationDefaultOptions>().ConventionalValidationSelectors, IocManager.Resolve<IAbpAuditingDefaultOptions>().ConventionalAuditingSelectors })
                if (selectors.Count == 0)
                    selectors.Add(appService);

            _connection = new SqliteConnection("Data Source=:memory:;Foreign Keys=False");
            _connection.Open();
            var options = new DbContextOptionsBuilder<ComplianceDbContext>().UseSqlite(_connection).Options;
            IocManager.IocContainer.Register(Component.For<DbContextOptions<ComplianceDbContext>>().Instance(options));
        }

        public override void Shutdown()
        {
            _connection.Dispose();
        }
    }

    /// <summary>
    /// Each test starts on a new database with the host's seed, signed in as tenant 1's admin
    /// (user 1), who belongs to organization unit 1.
    /// </summary>
    public abstract class RoTestBase : AbpIntegratedTestBase<RoTestModule>
    {
        protected RoTestBase()
        {
            UsingDbContext(context =>
            {
                context.Database.EnsureCreated();
                HostDataSeeder.Seed(context);
            });
            AbpSession.TenantId = 1;
            AbpSession.UserId = 1;
        }

        /// <summary>
        /// Seeds or reads rows directly, outside the services, with every query filter off.
        /// </summary>
        protected void UsingDbContext(Action<ComplianceDbContext> action)
        {
            using (var context = new ComplianceDbContext(Resolve<DbContextOptions<ComplianceDbContext>>()))
            {
                action(context);
                context.SaveChanges();
            }
        }

        protected T UsingDbContext<T>(Func<ComplianceDbContext, T> func)
        {
            T result = default;
            UsingDbContext(context => { result = func(context); });
            return result;
        }
    }
}
