/*
 * Names one device custom parameter for a process dashboard; the validator rejects it when
 * DeviceCustomParameterId is null or 0.
 */
using FluentValidation;

namespace PharmaApi.Dtos;

public class ProcessDashboardDeviceCustomParameterDto
{
    public long? DeviceCustomParameterId { get; set; }

    public class ProcessDashboardDeviceCustomParameterDtoValidator : AbstractValidator<ProcessDashboardDeviceCustomParameterDto>
    {
        public ProcessDashboardDeviceCustomParameterDtoValidator()
        {
            RuleFor(x => x.DeviceCustomParameterId).NotEmpty().WithMessage("Device Custom Parameter Is Required");
        }
    }

}
