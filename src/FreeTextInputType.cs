using Abp.Runtime.Validation;
using Abp.UI.Inputs;
using System;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// A free text input, limited by its validator.
    /// </summary>
    [Serializable]
    [InputType("FREE_TEXT")]
    public class FreeTextInputType : InputTypeBase
    {
        public FreeTextInputType()
        {
        }

        public FreeTextInputType(IValueValidator validator) : base(validator)
        {
        }
    }
}
