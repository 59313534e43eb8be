/*
 * Carries a user's account, contact and four hardware-key values, and checks them with a nested
 * FluentValidation validator whose constructor registers every rule up front. Most rules are
 * presence checks. The email rule also queries the database context for duplicates, but only when
 * Id is null, so a record that carries an Id skips that lookup. Password strength rules run only
 * when a password is given, and they call private predicates over the string.
 */
using FluentValidation;
using PharmaCommon.Data;

namespace PharmaApi.Dtos;
public class ApplicationUserDto
{
    public string? Id { get; set; }
    public string Name { get; set; }
    public string RoleName { get; set; }
    public string Email { get; set; }
    /// <summary>
    /// Although Password is nullable, the validator still requires it, whether or not Id is set.
    /// </summary>
    public string? Password { get; set; }
    public string? ConfirmPassword { get; set; }

    public string Country { get; set; }
    public string State { get; set; }
    public string Address { get; set; }
    public string PhoneNumberCode { get; set; }
    /// <summary>
    /// Held as a number, so leading zeros are not kept: 0123456 becomes 123456, which then counts
    /// as six digits.
    /// </summary>
    public long? PhoneNumber { get; set; }
    public string MobileNumberCode { get; set; }
    public long? MobileNumber { get; set; }
    public string? MotherboardKey { get; set; }
    public string? BiosKey { get; set; }
    public string? ProcessorKey { get; set; }
    public string? HardDriveKey { get; set; }

    public class ApplicationUserDtoValidator : AbstractValidator<ApplicationUserDto>
    {
        /// <summary>
        /// Used only by EmailNotExists to look up existing users.
        /// </summary>
        private readonly ApplicationDbContext _context;

        public ApplicationUserDtoValidator(ApplicationDbContext context)
        {
            _context = context;

            RuleFor(x => x.Name).NotEmpty().WithMessage("User Name is required");
            RuleFor(x => x.RoleName).NotEmpty().WithMessage("Role Name is required");
            // When Id is null and the address already exists in Users, this fails with "Email
            // already exists". When Id is set, the lookup is never made.
            RuleFor(x => x.Email).NotEmpty().WithMessage("Email is required").EmailAddress().WithMessage("Email is not valid").Must((dto, email) => dto.Id != null || EmailNotExists(email)).WithMessage("Email already exists");
            RuleFor(x => x.Password).NotEmpty().WithMessage("Password is required");
            // The condition covers all four checks in this chain, so an empty password produces
            // only the "required" message from the previous rule. Example: "Abc12!" passes,
            // because it has upper and lower case, a digit, a '!' and six characters.
            RuleFor(x => x.Password)
                .Must(ContainUpperAndLower).WithMessage("Password must contain both upper and lowercase characters")
                .Must(ContainNumber).WithMessage("Password must contain at least one numeric character")
                .Must(ContainSpecialCharacter).WithMessage("Password must contain at least one special character")
                .MinimumLength(6).WithMessage("Password must be at least 6 characters long")
                .When(x => !string.IsNullOrEmpty(x.Password));
            // Compares against Password as given, so two null values count as equal here.
            RuleFor(x => x.ConfirmPassword).Equal(x => x.Password).WithMessage("Password and Confirm Password must match");

            RuleFor(x => x.Country).NotEmpty().WithMessage("Country is required");
            RuleFor(x => x.State).NotEmpty().WithMessage("State is required");
            RuleFor(x => x.Address).NotEmpty().WithMessage("Address is required");
            RuleFor(x => x.PhoneNumberCode).NotEmpty().WithMessage("Phone Number Code is required");
            // For a nullable long, NotEmpty rejects both null and 0.
            RuleFor(x => x.PhoneNumber).NotEmpty().WithMessage("Phone Number is required");
            // Length is counted on the decimal text of the value: 1234567 gives seven characters
            // and passes, while 123456 fails.
            RuleFor(x => x.PhoneNumber)
                .Must(num => num!=null && num.Value.ToString().Length >= 7)
                .When(x => x.PhoneNumber != null).WithMessage("Phone Number Must Be Atleast 7 Digits Long.");
            RuleFor(x => x.MobileNumberCode).NotEmpty().WithMessage("Mobile Number Code is required");
            RuleFor(x => x.MobileNumber).NotEmpty().WithMessage("Mobile Number is required");
            RuleFor(x => x.MobileNumber)
              .Must(num => num != null && num.Value.ToString().Length >= 7)
              .When(x => x.MobileNumber != null).WithMessage("Mobile Number Must Be Atleast 7 Digits Long.");
            // Although each key is typed nullable, every one must be non-blank.
            RuleFor(x => x.MotherboardKey).NotEmpty().WithMessage("Motherboard Key is required");
            RuleFor(x => x.BiosKey).NotEmpty().WithMessage("Bios Key is required");
            RuleFor(x => x.ProcessorKey).NotEmpty().WithMessage("Processor Key is required");
            RuleFor(x => x.HardDriveKey).NotEmpty().WithMessage("Hard Drive Key is required");
            
        }

        /// <summary>
        /// This predicate handles null itself.
        /// </summary>
        private bool ContainUpperAndLower(string password)
        {
            return !string.IsNullOrEmpty(password) && password.Any(char.IsUpper) && password.Any(char.IsLower);
        }

        private bool EmailNotExists(string email)
        {
            return !_context.Users.Any(u => u.Email == email);
        }
        /// <summary>
        /// This predicate and the next do not handle null; they are reached only under the
        /// non-empty condition on Password.
        /// </summary>
        private bool ContainNumber(string password)
        {
            return password.Any(char.IsDigit);
        }

        private bool ContainSpecialCharacter(string password)
        {
            // Any character that is neither a letter nor a digit counts, including a space.
            return password.Any(ch => !char.IsLetterOrDigit(ch));
        }
    }



}
