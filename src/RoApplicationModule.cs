/*
 * Wires the Ro application layer into ABP, loading after the shared and core Ro modules.
 * PreInitialize registers the module's authorization, feature, notification and setting providers.
 * It adds an AutoMapper configurator that scans this assembly for maps and then calls
 * RoDtoMapper.CreateMappings, and it extends the enum localization source with embedded XML
 * dictionaries. Initialize adds a second configurator that calls RoDtoMapper.CreateMappings again.
 */
using System.Reflection;
using Abp.AutoMapper;
using Abp.Localization;
using Abp.Localization.Dictionaries.Xml;
using Abp.Localization.Sources;
using Abp.Modules;
using Abp.Reflection.Extensions;

namespace Peltafen.Compliance.RoModule
{
    [DependsOn(typeof(RoApplicationSharedModule), typeof(RoCoreModule))]
    public class RoApplicationModule : AbpModule
    {
        public override void PreInitialize()
        {

            Configuration.Authorization.Providers.Add<RoAuthorizationProvider>();
            Configuration.Features.Providers.Add<RoFeatureProvider>();
            Configuration.Notifications.Providers.Add<RoNotificationProvider>();
            Configuration.Settings.Providers.Add<RoSettingProvider>();

            Configuration.Modules.AbpAutoMapper().Configurators.Add(
                cfg =>
            {
                cfg.AddMaps(Assembly.GetExecutingAssembly());
                RoDtoMapper.CreateMappings(cfg);
            }
            );

            // Adds to the existing source named by RoConsts.EnumLocalizationSourceName. Its XML
            // dictionaries are read from resources embedded in this assembly under the given
            // namespace prefix.
            Configuration.Localization.Sources.Extensions.Add(
                new LocalizationSourceExtensionInfo(
                    RoConsts.EnumLocalizationSourceName,
                    new XmlEmbeddedFileLocalizationDictionaryProvider(
                        Assembly.GetExecutingAssembly(),
                        "Peltafen.Compliance.RoEnumSource"
                    )
                )
            );

        }

        public override void Initialize()
        {
            Configuration.Modules.AbpAutoMapper().Configurators.Add(
                cfg => RoDtoMapper.CreateMappings(cfg)
            );
        }
    }
}
