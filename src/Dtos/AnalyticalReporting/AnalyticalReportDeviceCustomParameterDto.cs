/*
 * Links an analytical report device to a device custom parameter; the nested validator requires
 * both ids.
 */
using FluentValidation;

namespace PharmaApi.Dtos.AnalyticalReporting;

public class AnalyticalReportDeviceCustomParameterDto
{
    public long? Id { get; set; }
    public long? AnalyticalReportDeviceId { get; set; }
    public long? DeviceCustomParameterId { get; set; }

    public class AnalyticalReportDeviceCustomParameterDtoValidator : AbstractValidator<AnalyticalReportDeviceCustomParameterDto>
    {
        public AnalyticalReportDeviceCustomParameterDtoValidator()
        {
            // NotEmpty on a nullable long fails for null and for 0, so an id of 0 counts as
            // missing.
            RuleFor(x => x.AnalyticalReportDeviceId).NotEmpty().WithMessage("Analytical Report Device Is Required");
            RuleFor(x => x.DeviceCustomParameterId).NotEmpty().WithMessage("Device Custom Parameter Is Required");
        }
    }

}
