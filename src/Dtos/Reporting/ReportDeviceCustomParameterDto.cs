/*
 * Links a report device to a device custom parameter; the validator requires both ids and leaves
 * Id unchecked.
 */
using FluentValidation;

namespace PharmaApi.Dtos.Reporting;

public class ReportDeviceCustomParameterDto
{
    public long? Id { get; set; }
    public long? ReportDeviceId { get; set; }
    public long? DeviceCustomParameterId { get; set; }

    public class ReportDeviceCustomParameterDtoValidator : AbstractValidator<ReportDeviceCustomParameterDto>
    {
        public ReportDeviceCustomParameterDtoValidator()
        {
            // Either id set to null or 0 fails with its own message.
            RuleFor(x => x.ReportDeviceId).NotEmpty().WithMessage("Report Device Is Required");
            RuleFor(x => x.DeviceCustomParameterId).NotEmpty().WithMessage("Device Custom Parameter Is Required");
        }
    }

}
