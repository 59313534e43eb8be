/*
 * Links a device to an analytical report; the nested validator requires both ids, while Id may
 * stay null.
 */
using FluentValidation;

namespace PharmaApi.Dtos.AnalyticalReporting;

public class AnalyticalReportDeviceDto
{
    public long? Id { get; set; }
    public long? AnalyticalReportId { get; set; }
    public long? DeviceId { get; set; }

    public class AnalyticalReportDeviceDtoValidator : AbstractValidator<AnalyticalReportDeviceDto>
    {
        public AnalyticalReportDeviceDtoValidator()
        {
            // Each id fails when null or 0, the default value NotEmpty checks for.
            RuleFor(x => x.AnalyticalReportId).NotEmpty().WithMessage("Analytical Report Is Required");
            RuleFor(x => x.DeviceId).NotEmpty().WithMessage("Device Is Required");
        }
    }

}
