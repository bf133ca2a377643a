// Stand-in for Abp.ZeroCore (not served here): module making the database-backed SettingStore the default ISettingStore.
using Abp.Configuration;
using Abp.EntityFrameworkCore;
using Abp.Modules;
using Castle.MicroKernel.Registration;

namespace Abp.Zero
{
    /// <summary>The application's DbContext needs a DbSet&lt;Setting&gt; so that IRepository&lt;Setting, long&gt; exists.</summary>
    [DependsOn(typeof(AbpEntityFrameworkCoreModule))]
    public class AbpZeroCoreStandInModule : AbpModule
    {
        public override void Initialize()
        {
            IocManager.IocContainer.Register(
                Component.For<ISettingStore, SettingStore>().ImplementedBy<SettingStore>().LifestyleTransient().IsDefault());
        }
    }
}
