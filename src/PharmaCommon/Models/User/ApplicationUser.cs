/*
 * ASP.NET Core Identity user extended with profile fields: name, role name, country, state,
 * address, phone and mobile number codes, a mobile number and an optional hardware setting string.
 */
using Microsoft.AspNetCore.Identity;

namespace PharmaCommon.Models.User
{
    public class ApplicationUser : IdentityUser
    {
        public string Name { get; set; }
        public string RoleName { get; set; }
        public string Password { get; set; }
        public string Country { get; set; }
        public string State { get; set; }
        public string Address { get; set; }
        public string PhoneNumberCode { get; set; }
        public string MobileNumberCode { get; set; }
        public long? MobileNumber { get; set; }
        public string? HardwareSetting { get; set; }
    }
}
