/*
 * Describes a process dashboard with its layout and optional lists of device parameters and custom
 * parameters; the validator requires Name and Layout.
 */
using FluentValidation;

namespace PharmaApi.Dtos;

public class ProcessDashboardDto
{
    public long? Id { get; set; }
    public string Name { get; set; }
    public string Layout { get; set; }
    public List<ProcessDashboardDeviceParameterDto>? ProcessDashboardDeviceParameterDtos { get; set; }
    public List<ProcessDashboardDeviceCustomParameterDto>? ProcessDashboardDeviceCustomParameterDtos { get; set; }

    public class ProcessDashboardDtoValidator : AbstractValidator<ProcessDashboardDto>
    {
        public ProcessDashboardDtoValidator()
        {
            RuleFor(x => x.Name).NotEmpty().WithMessage("Name Is Required");
            // The two lists are not checked here; null or empty lists pass.
            RuleFor(x => x.Layout).NotEmpty().WithMessage("Layout Is Required");
        }
    }
}
