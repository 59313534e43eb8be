/*
 * Carries one alert rule's fields and nests a FluentValidation validator for them; the validator
 * requires an alert, a parameter of either kind, a comparison symbol and a value, while Action and
 * Message go unchecked.
 */
using FluentValidation;

namespace PharmaApi.Dtos
{
    /// <summary>
    /// A rule that raises an alert when a device parameter or a device custom parameter compares
    /// with a value, e.g. "&gt;" "75".
    /// </summary>
    public class AlertActionDto
    {
        public long? Id { get; set; }
        public long? AlertId { get; set; }
        public long? DeviceParameterId { get; set; }
        public long? DeviceCustomParameterId { get; set; }
        public string? ComparisonSymbol { get; set; }
        public string? Value { get; set; }
        public string? Action { get; set; }
        public string? Message { get; set; }

        public class AlertActionDtoValidator : AbstractValidator<AlertActionDto>
        {
            public AlertActionDtoValidator()
            {
                // NotEmpty on a nullable long fails for null and also for 0.
                RuleFor(x => x.AlertId).NotEmpty().WithMessage("Alert Is Required");
                // The rule is checked on the whole object, so setting both ids also passes.
                RuleFor(x => x).Must(x => x.DeviceParameterId != null || x.DeviceCustomParameterId != null).WithMessage("Device Parameter Or Device Custom Parameter Is Required");
                RuleFor(x => x.ComparisonSymbol).NotEmpty().WithMessage("Comparison Symbol Is Required");
                RuleFor(x => x.Value).NotEmpty().WithMessage("Value Is Required");
            }
        }
    }
}
