/*
 * Defines a conversion between two units by a base and conversion rate or, when IsAdditiveInverse
 * is true, by an expression; the validator picks its rules from that flag.
 */
using FluentValidation;

namespace PharmaApi.Dtos;

public class UomConversionDto
{
    public long? Id { get; set; }
    public long? FromUomId { get; set; }
    public long? ToUomId { get; set; }
    public double? BaseRate { get; set; }
    public double? ConversionRate { get; set; }
    public string? Expression { get; set; }
    /// <summary>
    /// If set to null, neither == false nor == true holds, so no rate or Expression rule runs.
    /// </summary>
    public bool? IsAdditiveInverse { get; set; } = false;
    public class UomConversionDtoValidator : AbstractValidator<UomConversionDto>
    {
        public UomConversionDtoValidator()
        {
            RuleFor(x => x.FromUomId)
                .NotEmpty()
                .WithMessage("From Uom Is Required");
            RuleFor(x => x.ToUomId)
                .NotEmpty()
                .WithMessage("To Uom Is Required");
            RuleFor(x => x.BaseRate).NotEmpty().When(x => x.IsAdditiveInverse == false).WithMessage("Base Rate Is Required");
            // The HasValue guard keeps a null rate to the Required message; 0 reports both
            // messages, -2 only this one.
            RuleFor(x => x.BaseRate).GreaterThan(0).When(x => x.BaseRate.HasValue && x.IsAdditiveInverse == false).WithMessage("Base Rate must be greater than zero");
            RuleFor(x => x.ConversionRate).NotEmpty().When(x => x.IsAdditiveInverse == false).WithMessage("Conversion Rate Is Required");
            RuleFor(x => x.ConversionRate).GreaterThan(0).When(x => x.ConversionRate.HasValue && x.IsAdditiveInverse == false).WithMessage("Conversion Rate must be greater than zero");
            RuleFor(x => x.Expression).NotEmpty().When(x => x.IsAdditiveInverse == true).WithMessage("Expression Is Required");
            // publish is the FromUomId value; equal ids fail, including when both are null.
            RuleFor(x => x.FromUomId).Must((dto, publish) => publish != dto.ToUomId).WithMessage("Base UOM And Parent Uom Must Be Different");
        }
    }

}
