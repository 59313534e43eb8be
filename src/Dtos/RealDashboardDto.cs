/*
 * Describes a real dashboard by name and layout; the validator fails a Name or Layout that is
 * null, empty or whitespace.
 */
using FluentValidation;

namespace PharmaApi.Dtos;

public class RealDashboardDto
{
    public long? Id { get; set; }
    public string Name { get; set; }
    public string Layout { get; set; }

    public class RealDashboardDtoValidator : AbstractValidator<RealDashboardDto>
    {
        public RealDashboardDtoValidator()
        {
            RuleFor(x => x.Name).NotEmpty().WithMessage("Name Is Required");
            RuleFor(x => x.Layout).NotEmpty().WithMessage("Layout Is Required");
        }
    }
}
