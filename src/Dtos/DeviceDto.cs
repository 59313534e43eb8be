/*
 * Carries a device's name, a broker id and a mapping flag. The validator requires a non-blank name
 * and a broker id other than null or 0; IsMap is not checked.
 */
using FluentValidation;

namespace PharmaApi.Dtos
{
    public class DeviceDto
    {
        public long? Id { get; set; }
        public string Name { get; set; }
        public long? BrokerId { get; set; }
        /// <summary>
        /// Starts as false when not assigned, but because it is nullable it can still be set to
        /// null.
        /// </summary>
        public bool? IsMap { get; set; } = false;

        public class DeviceDtoValidator : AbstractValidator<DeviceDto>
        {
            public DeviceDtoValidator()
            {
                RuleFor(x => x.Name).NotEmpty().WithMessage("Device Name Is Required");
                RuleFor(x => x.BrokerId).NotEmpty().WithMessage("Broker Is Required");
            }
        }



    }
}
