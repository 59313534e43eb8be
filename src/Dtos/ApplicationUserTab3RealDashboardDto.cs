/*
 * Holds one nullable dashboard id. Its validator rejects both null and 0, because NotEmpty treats
 * the default value as empty.
 */
using FluentValidation;

namespace PharmaApi.Dtos;
public class ApplicationUserTab3RealDashboardDto
{
    public long? RealDashboardId { get; set; }

    public class ApplicationUserTab3RealDashboardDtoValidator : AbstractValidator<ApplicationUserTab3RealDashboardDto>
    {
        public ApplicationUserTab3RealDashboardDtoValidator()
        {
            RuleFor(x => x.RealDashboardId).NotEmpty().WithMessage("Dashboard Is Required");
        }

    }
}
