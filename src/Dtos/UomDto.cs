/*
 * Describes a unit of measure by name and symbol; the validator fails either string when null,
 * empty or whitespace, with Symbol reported as the unit.
 */
using FluentValidation;

namespace PharmaApi.Dtos;

public class UomDto
{
    public long? Id { get; set; }
    public string Name { get; set; }
    public string Symbol { get; set; }

    public class UomDtoValidator : AbstractValidator<UomDto>
    {
        public UomDtoValidator()
        {
            RuleFor(x => x.Name).NotEmpty().WithMessage("Uom Name Is Required");
            RuleFor(x => x.Symbol).NotEmpty().WithMessage("Uom Unit Is Required");
        }
    }
}
