/*
 * Carries a device's map position and a degree value, with a nested validator requiring every
 * field except Id.
 */
using FluentValidation;

namespace PharmaApi.Dtos
{
    public class DeviceMapDto
    {
        public long? Id { get; set; }
        public long? DeviceId { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? Degree { get; set; }

        /// <summary>
        /// Each NotEmpty fails on a null value, so omitting any field yields that field's own
        /// message.
        /// </summary>
        public class DeviceMapDtoValidator : AbstractValidator<DeviceMapDto>
        {
            public DeviceMapDtoValidator()
            {
                RuleFor(x => x.DeviceId).NotEmpty().WithMessage("Device Is Required");
                RuleFor(x => x.Latitude).NotEmpty().WithMessage("Latitude Is Required");
                RuleFor(x => x.Longitude).NotEmpty().WithMessage("Longitude Is Required");
                RuleFor(x => x.Degree).NotEmpty().WithMessage("Degree Is Required");
            }
        }
    }
}
