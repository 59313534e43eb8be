/*
 * Carries login credentials together with the same four hardware keys as HardwareAuthentication,
 * using matching messages, and requires all six values.
 */
using FluentValidation;

namespace PharmaApi.Dtos
{
    public class LoginDto
    {
        public string Email { get; set; }
        public string Password { get; set; }
        public string MotherboardKey { get; set; }
        public string BiosKey { get; set; }
        public string ProcessorKey { get; set; }
        public string HardDriveKey { get; set; }

        public class LoginDtoValidator : AbstractValidator<LoginDto>
        {
            public LoginDtoValidator()
            {
                // Email is checked for presence only, not format, so any non-blank text passes.
                RuleFor(x => x.Email).NotEmpty().WithMessage("Email Is Required");
                RuleFor(x => x.Password).NotEmpty().WithMessage("Password Is Required");
                // These four rules repeat HardwareAuthenticationValidator's rules, so a change to
                // one set of key rules may need copying to the other.
                RuleFor(x => x.MotherboardKey).NotEmpty().WithMessage("Motherboard Key is required");
		        RuleFor(x => x.BiosKey).NotEmpty().WithMessage("Bios Key is required");
                RuleFor(x => x.ProcessorKey).NotEmpty().WithMessage("Processor Key is required");
                RuleFor(x => x.HardDriveKey).NotEmpty().WithMessage("Hard Drive Key is required");
            }
        }
    }
}
