/*
 * Holds a forecasting model's settings and a nested validator that requires every field except Id.
 */
using FluentValidation;

namespace PharmaApi.Dtos
{
    public class ForecastingModelDto
    {
        public long? Id { get; set; }
        public long? LastTrainedTime { get; set; }
        public string? Name { get; set; }
        public string? ModelType { get; set; }
        public string? FeatureType { get; set; }
        public string? DataDurationType { get; set; }
        public string? Configuration { get; set; }

        public class ForecastingModelDtoValidator : AbstractValidator<ForecastingModelDto>
        {
            public ForecastingModelDtoValidator() 
            {
                // NotEmpty rejects a missing LastTrainedTime, and no range is checked on it.
                RuleFor(x => x.LastTrainedTime).NotEmpty().WithMessage("LastTrainedTime Is Required");
                RuleFor(x => x.Name).NotEmpty().WithMessage("Name Is Required");
                // The string fields are checked for presence only: null, empty or whitespace-only
                // text fails, while any other text passes, with no check against a set of allowed
                // values.
                RuleFor(x => x.ModelType).NotEmpty().WithMessage("Model Type Is Required");
                RuleFor(x => x.FeatureType).NotEmpty().WithMessage("Feature Type Is Required");
                RuleFor(x => x.DataDurationType).NotEmpty().WithMessage("Data Duration Type Is Required");
                RuleFor(x => x.Configuration).NotEmpty().WithMessage("Configuration Is Required");
            }
        }
    }
}
