using Abp.AutoMapper;
using Abp.EntityFrameworkCore;
using Abp.Localization.Dictionaries;
using Abp.Localization.Dictionaries.Xml;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Abp.Zero;
using Castle.MicroKernel.Registration;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// The Ro entities, their context and domain services, and the enum localization source.
    /// </summary>
    [DependsOn(typeof(AbpAutoMapperModule), typeof(AbpZeroCoreStandInModule))]
    public class RoCoreModule : AbpModule
    {
        public override void PreInitialize()
        {
            Configuration.Localization.Sources.Add(
                new DictionaryBasedLocalizationSource(
                    RoConsts.EnumLocalizationSourceName,
                    new XmlEmbeddedFileLocalizationDictionaryProvider(
                        typeof(RoCoreModule).GetAssembly(),
                        "Peltafen.Compliance.RoEnumSource"
                    )
                )
            );
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(RoCoreModule).GetAssembly());
            // The convention takes only interfaces named within the class name, which the selector's misspelt one is not.
            IocManager.IocContainer.Register(Component.For<IRoRiskNodeSelectorApplicationSevice>().ImplementedBy<RoRiskNodeSelectorApplicationService>().Named(nameof(IRoRiskNodeSelectorApplicationSevice)).LifestyleTransient());
        }
    }

    /// <summary>
    /// What the Ro application services share with the other modules of the program.
    /// </summary>
    [DependsOn(typeof(RoCoreModule))]
    public class RoApplicationSharedModule : AbpModule
    {
    }
}
