/*
 * Carries a named analytical report tied to an application user and a graph type, with a nested
 * validator that requires the user id, name and graph type while leaving Id unchecked.
 */
using FluentValidation;

namespace PharmaApi.Dtos.AnalyticalReporting;

public class AnalyticalReportDto
{
    public long? Id { get; set; }
    public string? ApplicationUserId { get; set; }
    public string? Name { get; set; }
    public string? GraphType { get; set; }

    #region Validator

    public class AnalyticalReportDtoValidator : AbstractValidator<AnalyticalReportDto>
    {
        public AnalyticalReportDtoValidator()
        {
            RuleFor(x => x.ApplicationUserId)
                .NotEmpty()
                .WithMessage("Application User Is Required");

            RuleFor(x => x.Name)
                .NotEmpty()
                .WithMessage("Report Name Is Required");
            
            // NotEmpty also rejects empty or whitespace-only text, and the failure message calls
            // GraphType the report type.
            RuleFor(x => x.GraphType)
                .NotEmpty()
                .WithMessage("Report Type Is Required");
        }
    }

    #endregion
}
