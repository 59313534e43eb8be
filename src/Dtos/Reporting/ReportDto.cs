/*
 * Carries a report's owner and name; the validator requires both, treating null, empty or
 * whitespace strings as missing.
 */
using FluentValidation;

namespace PharmaApi.Dtos.Reporting;

public class ReportDto
{
    public long? Id { get; set; }
    public string? ApplicationUserId { get; set; }
    public string? Name { get; set; }
    public class ReportDtoValidator : AbstractValidator<ReportDto>
    {
        public ReportDtoValidator()
        {
            RuleFor(x => x.ApplicationUserId).NotEmpty().WithMessage("Application User Is Required");
            RuleFor(x => x.Name).NotEmpty().WithMessage("Report Name Is Required");
        }
    }

}
