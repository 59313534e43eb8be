/*
 * Pairs a user id with a list of process dashboard references. The id must be non-blank, and each
 * list item is checked by the item type's own nested validator. A null list skips item validation,
 * and an empty list has no items to check, so neither is rejected.
 */
using FluentValidation;

namespace PharmaApi.Dtos;

public class ApplicationUserProcessDashboardDto
{
    public string ApplicationUserId { get; set; }
    public List<ApplicationUserTab2ProcessDashboardDto> ApplicationUserTab2ProcessDashboardDtos { get; set; }

    public class ApplicationUserProcessDashboardDtoValidator : AbstractValidator<ApplicationUserProcessDashboardDto>
    {
        public ApplicationUserProcessDashboardDtoValidator()
        {
            RuleFor(x => x.ApplicationUserId).NotEmpty().WithMessage("Application User Name Is Required");

            RuleForEach(x => x.ApplicationUserTab2ProcessDashboardDtos)
                .SetValidator(new ApplicationUserTab2ProcessDashboardDto.ApplicationUserTab2ProcessDashboardDtoValidator())
                .When(x=>x.ApplicationUserTab2ProcessDashboardDtos!=null)
                .WithMessage("Process Dashboard Is Required And Must Have Valid Values.");

        }
    }
}
