/*
 * Describes a parameter with a base unit and a list of target-unit conversions. The validator
 * requires units only when the parameter type is not 1, and then checks each target unit against
 * the base.
 */
using FluentValidation;
using System.Collections.Generic;
using System.Linq;

namespace PharmaApi.Dtos
{
    public class ParameterDto
    {
        public long? Id { get; set; }
        public string? Name { get; set; }
        public long? ParameterTypeId { get; set; }
        public long? FromUomId { get; set; }
        public List<ParameterUomDto>? ParameterUomDtos { get; set; }

        public class ParameterDtoValidator : AbstractValidator<ParameterDto>
        {
            public ParameterDtoValidator()
            {
                RuleFor(x => x.Name).NotEmpty().WithMessage("Parameter Name Is Required");
                RuleFor(x => x.ParameterTypeId).NotEmpty().WithMessage("Parameter Type Is Required");
                // A null ParameterTypeId also counts as not 1, so FromUomId is then required as
                // well.
                When(x => x.ParameterTypeId != 1, () => { RuleFor(x => x.FromUomId).NotEmpty().WithMessage("Base Uom Is Required"); });
                When(x => x.ParameterUomDtos != null && x.ParameterTypeId != 1, () =>
                {
                    RuleForEach(x => x.ParameterUomDtos).SetValidator(new ParameterUomDto.ParameterUomDtoValidator()).WithMessage("Parameter Uoms Are Required And Must Have Valid Values.");
                    // All compares each ToUomId with FromUomId: base 5 with targets [6, 5] fails
                    // and an empty list passes. A null target against a null base also fails,
                    // since null equals null.
                    RuleFor(x => x.ParameterUomDtos).Must((dto, list) => list != null && list.All(uom => uom.ToUomId != dto.FromUomId)).WithMessage("From Uom And To Uom Must Be Different");
                });
            }
        }
    }

    
    public class ParameterUomDto
    {
        public long? Id { get; set; }
        public long? ToUomId { get; set; }

        public class ParameterUomDtoValidator : AbstractValidator<ParameterUomDto>
        {
            public ParameterUomDtoValidator()
            {
                RuleFor(x => x.ToUomId).NotEmpty().WithMessage("To Uom Is Required");
            }
        }
    }
}
