/*
 * Carries nullable ids linking an analytical report device to a device parameter and unit of
 * measure, with a nested FluentValidation validator that requires the device and parameter ids,
 * and requires the unit id only when the caller-supplied parameter type is not 1.
 */
using FluentValidation;

namespace PharmaApi.Dtos.AnalyticalReporting;

public class AnalyticalReportDeviceParameterDto
{
    public long? Id { get; set; }
    public long? AnalyticalReportDeviceId { get; set; }
    public long? DeviceParameterId { get; set; }
    public long? UomId { get; set; }

    #region Validator

    public class AnalyticalReportDeviceParameterDtoValidator : AbstractValidator<AnalyticalReportDeviceParameterDto>
    {
        public AnalyticalReportDeviceParameterDtoValidator(long? ParameterType)
        {
            RuleFor(x => x.AnalyticalReportDeviceId)
                .NotEmpty()
                .WithMessage("Analytical Report Device Is Required");

            RuleFor(x => x.DeviceParameterId)
                .NotEmpty()
                .WithMessage("Device Parameter Is Required");

            RuleFor(x => x.UomId)
                .NotEmpty()
                .When(x => ParameterType != 1)
                .WithMessage("Uom Is Required");
        }
    }

    #endregion
}
