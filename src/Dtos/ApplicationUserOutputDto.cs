namespace PharmaApi.Dtos
{
    /// <summary>
    /// User fields sent to clients. Id is required, and the rest may be null.
    /// </summary>
    public class ApplicationUserOutputDto
    {
        public string Id { get; set; }
        public string? UserName { get; set; }
        public string? Email { get; set; }
        public string? PhoneNumber { get; set; }
        public string? Role { get; set; }
        public bool IsActive { get; set; }
    }
}
