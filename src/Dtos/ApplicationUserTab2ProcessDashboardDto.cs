/*
 * Holds one nullable process dashboard id. Its validator rejects null and also 0, since NotEmpty
 * treats a default value as empty.
 */
using FluentValidation;

namespace PharmaApi.Dtos;

public class ApplicationUserTab2ProcessDashboardDto
{
    public long? ProcessDashboardId { get; set; }

    public class ApplicationUserTab2ProcessDashboardDtoValidator : AbstractValidator<ApplicationUserTab2ProcessDashboardDto>
    {
        public ApplicationUserTab2ProcessDashboardDtoValidator()
        {
            RuleFor(x => x.ProcessDashboardId).NotEmpty().WithMessage("Process Dashboard Is Required");

        }
    }

}
