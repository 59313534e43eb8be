/*
 * Holds an icon's name, color and image, and requires all three before use.
 */
using FluentValidation;

namespace PharmaApi.Dtos
{
    public class IconDto
    {
        public long? Id { get; set; }
        public string? Name { get; set; }
        public string? Color { get; set; }
        public string? Image { get; set; }

        public class IconDtoValidator : AbstractValidator<IconDto>
        {
            public IconDtoValidator()
            {
                RuleFor(x => x.Name).NotEmpty().WithMessage("Name Is Required");
                // Color and Image are only checked for non-blank text, with no color format or
                // image encoding validated.
                RuleFor(x => x.Color).NotEmpty().WithMessage("Color Is Required");
                RuleFor(x => x.Image).NotEmpty().WithMessage("Image Is Required");
            }
        }
    }
}
