/*
 * Links a device to a report; the validator requires both ReportId and DeviceId, each failing when
 * null or 0.
 */
using FluentValidation;

namespace PharmaApi.Dtos.Reporting;

public class ReportDeviceDto
{
    public long? Id { get; set; }
    public long? ReportId { get; set; }
    public long? DeviceId { get; set; }

    public class ReportDeviceDtoValidator : AbstractValidator<ReportDeviceDto>
    {
        public ReportDeviceDtoValidator()
        {
            RuleFor(x => x.ReportId).NotEmpty().WithMessage("Report Is Required");
            RuleFor(x => x.DeviceId).NotEmpty().WithMessage("Device Is Required");
        }
    }

}
