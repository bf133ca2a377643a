/*
 * Mapping hook that the module's AutoMapper configurators call. CreateMappings adds no maps, so
 * mappings come from the assembly scan.
 */
using AutoMapper;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Ro;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.RoModule.Universal;

namespace Peltafen.Compliance.RoModule
{
    internal static class RoDtoMapper
    {
        public static void CreateMappings(IMapperConfigurationExpression configuration)
        {
        }
    }
}
