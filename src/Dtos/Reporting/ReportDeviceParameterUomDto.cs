/*
 * Links a report device parameter to a device parameter unit; the validator requires both ids and
 * ignores Id.
 */
using FluentValidation;

namespace PharmaApi.Dtos.Reporting;

public class ReportDeviceParameterUomDto
{
    public long? Id { get; set; }
    public long? ReportDeviceParameterId { get; set; }
    public long? DeviceParameterUomId { get; set; }

    public class ReportDeviceParameterUomDtoValidator : AbstractValidator<ReportDeviceParameterUomDto>
    {
        public ReportDeviceParameterUomDtoValidator()
        {
            RuleFor(x => x.ReportDeviceParameterId).NotEmpty().WithMessage("Report Device Parameter Is Required");
            // DeviceParameterUomId fails when null or 0, reported under the shorter Uom message.
            RuleFor(x => x.DeviceParameterUomId).NotEmpty().WithMessage("Uom Is Required");
        }
    }

}
