/*
 * Defines one feature keyed by RoConsts.FeatureTrialWaterMark, with default value "100" and a
 * fixed description and tooltip. It is edited as free text of at most 100 characters.
 */
using Abp.Application.Features;
using Abp.Localization;
using Abp.MultiTenancy;
using Abp.Runtime.Validation;
using Abp.UI.Inputs;

namespace Peltafen.Compliance.RoModule
{
    public class RoFeatureProvider : FeatureProvider
    {
        public override void SetFeatures(IFeatureDefinitionContext context)
        {
            var trial = context.Create(RoConsts.FeatureTrialWaterMark, "100", new FixedLocalizableString(RoConsts.FeatureTrialWaterMarkDescription), new FixedLocalizableString(RoConsts.FeatureTrialWaterMarkTooltip), inputType: new FreeTextInputType(new StringValueValidator(maxLength: 100)));
        }
    }
}
