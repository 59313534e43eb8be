/*
 * Carries an alert level's name and color, with a nested FluentValidation validator that rejects a
 * null, empty or whitespace name or color; Id is not checked.
 */
using FluentValidation;

namespace PharmaApi.Dtos
{
    /// <summary>
    /// An alert level, shown by its name and color.
    /// </summary>
    public class AlertDto
    {
        public long? Id { get; set; }
        public string? Name { get; set; }
        public string? Color { get; set; }

        public class AlertDtoValidator : AbstractValidator<AlertDto>
        {
            public AlertDtoValidator()
            {
                RuleFor(x => x.Name).NotEmpty().WithMessage("Name Is Required");
                RuleFor(x => x.Color).NotEmpty().WithMessage("Color Is Required");
            }
        }
    }
}
