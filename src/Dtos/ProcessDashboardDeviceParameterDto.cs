/*
 * Names a dashboard device parameter and its unit; whether the unit is required depends on a type
 * passed to the validator.
 */
using FluentValidation;

namespace PharmaApi.Dtos;

public class ProcessDashboardDeviceParameterDto
{
    public long? DeviceParameterId { get; set; }
    public long? UomId { get; set; }

    public class ProcessDashboardDeviceParameterDtoValidator : AbstractValidator<ProcessDashboardDeviceParameterDto>
    {
        public ProcessDashboardDeviceParameterDtoValidator(long? ParameterType)
        {
            RuleFor(x => x.DeviceParameterId).NotEmpty().WithMessage("Device Parameter Is Required");
            // A null ParameterType also makes UomId required, since null is not equal to 1.
            RuleFor(x => x.UomId).NotEmpty().When(x => ParameterType != 1).WithMessage("UOM Is Required");
        }
    }
}
