/*
 * Links a report device to a device parameter; the validator requires both ids and ignores Id.
 */
using FluentValidation;

namespace PharmaApi.Dtos.Reporting;

public class ReportDeviceParameterDto
{
    public long? Id { get; set; }
    public long? ReportDeviceId { get; set; }
    public long? DeviceParameterId { get; set; }

    public class ReportDeviceParameterDtoValidator : AbstractValidator<ReportDeviceParameterDto>
    {
        public ReportDeviceParameterDtoValidator()
        {
            RuleFor(x => x.ReportDeviceId).NotEmpty().WithMessage("Report Device Is Required");
            // A null or 0 DeviceParameterId fails with this message, which names the report device
            // parameter.
            RuleFor(x => x.DeviceParameterId).NotEmpty().WithMessage("Report Device Parameter Is Required");
        }
    }

}
