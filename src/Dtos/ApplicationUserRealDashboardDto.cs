/*
 * Pairs a user id with a list of real dashboard references. The id must be non-blank, and each
 * item goes through its own nested validator. Item checks are skipped for a null list, and an
 * empty list passes unchecked.
 */
using FluentValidation;

namespace PharmaApi.Dtos;

public class ApplicationUserRealDashboardDto
{
    public string ApplicationUserId { get; set; }
    public  List<ApplicationUserTab3RealDashboardDto> ApplicationUserTab3RealDashboardDtos { get; set; }

    public class ApplicationUserRealDashboardDtoValidator : AbstractValidator<ApplicationUserRealDashboardDto>
    {
        public ApplicationUserRealDashboardDtoValidator()
        {
            RuleFor(x => x.ApplicationUserId).NotEmpty().WithMessage("Application User Name Is Required");

            RuleForEach(x => x.ApplicationUserTab3RealDashboardDtos)
                .SetValidator(new ApplicationUserTab3RealDashboardDto.ApplicationUserTab3RealDashboardDtoValidator())
                .When(x => x.ApplicationUserTab3RealDashboardDtos != null)
                .WithMessage("Dashboard Is Required And Must Have Valid Values.");

        }


    }
}
