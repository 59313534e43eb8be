/*
 * Holds a device parameter id and a list of named prediction models; the outer validator requires
 * the id and runs the item validator on each list entry.
 */
using FluentValidation;

namespace PharmaApi.Dtos;

public class PredictionModelDto
{
    public long? DeviceParameterId { get; set; }
    public List<PredictionModelListDto> PredictionModelListDtos { get; set; }

    public class PredictionModelDtoValidator : AbstractValidator<PredictionModelDto>
    {
        public PredictionModelDtoValidator()
        {
            RuleFor(x => x.DeviceParameterId).NotEmpty().WithMessage("Device Parameter Is Required");
            // A null list skips the per-item check and an empty list passes, so only entries that
            // are present need a non-blank Name.
            RuleForEach(x => x.PredictionModelListDtos).SetValidator(new PredictionModelListDto.PredictionModelListDtoValidator()).When(x => x.PredictionModelListDtos != null).WithMessage("Model Name Is Required");
        }
    }

}

public class PredictionModelListDto
{
    public string Name { get; set; }
    public class PredictionModelListDtoValidator : AbstractValidator<PredictionModelListDto>
    {
        public PredictionModelListDtoValidator()
        {
            RuleFor(x => x.Name).NotEmpty().WithMessage("Model Name Is Required");
        }
    }
}
