using Abp.AutoMapper;
using Abp.Localization.Dictionaries;
using Abp.Localization.Dictionaries.Xml;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Abp.Zero;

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
