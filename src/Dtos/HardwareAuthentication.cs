/*
 * Carries four hardware identifier strings and requires each one to be present.
 */
using FluentValidation;

namespace PharmaApi.Dtos
{
    public class HardwareAuthentication
    {
        public string MotherboardKey { get; set; }
        public string BiosKey { get; set; }
        public string ProcessorKey { get; set; }
        public string HardDriveKey { get; set; }

        public class HardwareAuthenticationValidator : AbstractValidator<HardwareAuthentication>
        {
            public HardwareAuthenticationValidator()
            {
                // NotEmpty rejects null, empty and whitespace-only keys. The properties are
                // non-nullable strings, yet an unset key is still null and fails here.
                RuleFor(x => x.MotherboardKey).NotEmpty().WithMessage("Motherboard Key is required");
		        RuleFor(x => x.BiosKey).NotEmpty().WithMessage("Bios Key is required");
                RuleFor(x => x.ProcessorKey).NotEmpty().WithMessage("Processor Key is required");
                RuleFor(x => x.HardDriveKey).NotEmpty().WithMessage("Hard Drive Key is required");
	        }
        }
    }
}
