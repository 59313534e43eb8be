/*
 * Defines two validated DTOs. The first is a named custom parameter built from an expression and a
 * unit-of-measure id. The second is a device-level entry that links a device to such a parameter
 * under its own name. Each nested validator requires every field except Id, and the id fields
 * reject 0 as well as null.
 */
using FluentValidation;

namespace PharmaApi.Dtos
{
    public class CustomParameterDto
    {
        public long? Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Only non-blankness is checked; the expression's content is not parsed here.
        /// </summary>
        public string Expression { get; set; }
        public long? UomId { get; set; }

        public class CustomParameterDtoValidator : AbstractValidator<CustomParameterDto>
        {
            public CustomParameterDtoValidator()
            {
                RuleFor(x => x.Name).NotEmpty().WithMessage("Parameter Name Is Required");
                RuleFor(x => x.Expression).NotEmpty().WithMessage("Expression Is Required");
                RuleFor(x => x.UomId).NotEmpty().WithMessage("Uom Is Required");
            }
        }


    }

    /// <summary>
    /// This Name is separate from the referenced custom parameter's own Name, and both this Name
    /// and the id fields are required.
    /// </summary>
    public class DeviceCustomParameterDto
    {
        public long? Id { get; set; }
        public long? DeviceId { get; set; }
        public string Name { get; set; }
        public long? CustomParameterId { get; set; }

        public class DeviceCustomParameterDtoValidator : AbstractValidator<DeviceCustomParameterDto>
        {
            public DeviceCustomParameterDtoValidator()
            {
                RuleFor(x => x.DeviceId).NotEmpty().WithMessage("Device Is Required");
                RuleFor(x => x.Name).NotEmpty().WithMessage("Device Parameter Name Is Required");
                RuleFor(x => x.CustomParameterId).NotEmpty().WithMessage("Custom Parameter Is Required");
            }
        }
    }
}
