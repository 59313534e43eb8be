using PharmaCommon.Models.User;

namespace PharmaCommon.Models.Setting
{
    public class Broker
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public string Port { get; set; }
        public string? ApplicationUserId { get; set; }
        public string? Password { get; set; }
        public string? CAFileName { get; set; }
        public byte[]? CAFile { get; set; }
        public string? RootCertificateFileName { get; set; }
        public byte[]? RootCertificateFile { get; set; }
        public string? PrivateKeyFileName { get; set; }
        public byte[]? PrivateKeyFile { get; set; }
        public ApplicationUser? ApplicationUsers { get; set; }
    }
}
