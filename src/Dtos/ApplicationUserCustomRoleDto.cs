using FluentValidation;

namespace PharmaApi.Dtos;

/// <summary>
/// Assigns a set of custom roles to one user; a null or empty list removes them all.
/// </summary>
public class ApplicationUserCustomRoleDto
{
    public string ApplicationUserId { get; set; }
    public List<long>? CustomRoleIds { get; set; }

    public class ApplicationUserCustomRoleDtoValidator : AbstractValidator<ApplicationUserCustomRoleDto>
    {
        public ApplicationUserCustomRoleDtoValidator()
        {
            RuleFor(x => x.ApplicationUserId).NotEmpty().WithMessage("Application User Name Is Required");
        }
    }
}
