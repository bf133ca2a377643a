/*
 * Declares the AutoMapper maps of the Ro services. AutoMapper pairs members by name, so the calls
 * here add rules only where names differ, where a member is copied under a condition, or where the
 * destination is built in a set way.
 */
using Abp.Organizations;
using AutoMapper;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Ro.RoApplication.Operational.Dtos;
using Peltafen.Compliance.Ro.RoModule.Operational;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.RoModule.Universal;
using Peltafen.Compliance.Workflows;
using System;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// The object maps of the Ro services; RoApplicationModule finds it through AddMaps.
    /// </summary>
    public class RoMappingProfile : Profile
    {
        public RoMappingProfile()
        {
            CreateMap<RoControl, RoControlDto>();
            CreateMap<RoRiskMap, RoRiskMapDto>()
                .ForMember(d => d.RelationControlRisk, o => o.MapFrom(s => s.ProcessControls));
            CreateMap<RoRiskMapEditInput, RoRiskMap>()
                .ForMember(d => d.CreationTime, o => o.Condition(s => s.CreationTime != null));
            CreateMap<RoCreateRiskMapInput, RoRiskMap>();
            CreateMap<RoRiskMapEvaluation, RoRiskMapEvaluationDto>().ConstructUsing(_ => new RoRiskMapEvaluationDto());
            CreateMap<RoRiskTaxonomyAvatar, RoRiskTaxonomyAvatarDto>();
            CreateMap<RoRiskMapNodeTypification, RoRiskMapNodeTypificationDto>();
            CreateMap<RoRelationControlRisk, RoRelationControlRiskDto>();
            CreateMap<RoParameter, DescriptiveDto>();
            CreateMap<OrganizationUnit, RoOrgUnitListDto>();
            CreateMap<WorkflowDefinition, RoWorkflowDefinitionDto>();
            CreateMap<RoPlanDeAccion, RoPlanDeAccionDto>().ConstructUsing(_ => new RoPlanDeAccionDto());
            CreateMap<RoPlanTreatmentDetail, RoPlanTreatmentDetailDto>();
            // Lets a DateTime, or a list of them, map to HistoricoCambioEstado, with each value
            // going into FechaHora.
            CreateMap<DateTime, HistoricoCambioEstado>().ForMember(d => d.FechaHora, o => o.MapFrom(s => s));
        }
    }
}
