/*
 * Configures the ABP host. PreInitialize turns on multi-tenancy, replaces mail sending, exposes
 * the Ro application services as controllers and registers one set of SQLite context options.
 * PostInitialize runs once every module is up, opens a context with those same options and seeds a
 * database that did not exist before.
 */
using Abp.AspNetCore;
using Abp.AspNetCore.Configuration;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Modules;
using Abp.Net.Mail;
using Castle.MicroKernel.Registration;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.RoModule;

namespace Peltafen.Compliance.Web
{
    /// <summary>
    /// Serves the Ro application services as /api/services/app/&lt;Service&gt;/&lt;Method&gt; over the
    /// SQLite database of ConnectionStrings:Default.
    /// </summary>
    [DependsOn(typeof(RoApplicationModule), typeof(AbpAspNetCoreModule))]
    public class HostModule : AbpModule
    {
        private readonly IConfiguration _configuration;

        public HostModule(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public override void PreInitialize()
        {
            Configuration.MultiTenancy.IsEnabled = true;
            // Mail sending is swapped for a sender that discards every message, so features that
            // send mail run without a mail server.
            Configuration.ReplaceService<IEmailSender, NullEmailSender>(DependencyLifeStyle.Transient);
            Configuration.Modules.AbpAspNetCore().CreateControllersForAppServices(typeof(RoApplicationModule).Assembly);

            var options = new DbContextOptionsBuilder<ComplianceDbContext>().UseSqlite(_configuration.GetConnectionString("Default")).Options;
            // Registered as a single instance so that PostInitialize and every context resolved
            // later share the same connection string.
            IocManager.IocContainer.Register(Component.For<DbContextOptions<ComplianceDbContext>>().Instance(options));
        }

        public override void PostInitialize()
        {
            using (var context = new ComplianceDbContext(IocManager.Resolve<DbContextOptions<ComplianceDbContext>>()))
            {
                // EnsureCreated returns true only when it has just created the database, so
                // seeding runs once. An existing database is left as it is, and later model
                // changes do not reach it.
                if (context.Database.EnsureCreated())
                    HostDataSeeder.Seed(context);
            }
        }
    }
}
