/*
 * Describes a broker connection: name, address and port, an owning user id, an optional password,
 * and three optional file payloads, each paired with a file name. The nested validator requires
 * only a non-blank name, address and port. The user id, password and files pass through unchecked.
 */
using FluentValidation;

namespace PharmaApi.Dtos;

public class BrokerDto
{

    public long? Id { get; set; }
    public string Name { get; set; }
    public string Address { get; set; }
    /// <summary>
    /// Port is text, so only blankness is checked, not whether it is numeric.
    /// </summary>
    public string Port { get; set; }
    public string ApplicationUserId { get; set; }

    public string? Password { get; set; }

    public string? CAFileName { get; set; }
    public byte[]? CAFile { get; set; }

    public string? RootCertificateFileName { get; set; }
    public byte[]? RootCertificateFile { get; set; }

    public string? PrivateKeyFileName { get; set; }
    public byte[]? PrivateKeyFile { get; set; }




    public class BrokerDtoValidator : AbstractValidator<BrokerDto>
    {
        public BrokerDtoValidator()
        {
            RuleFor(x => x.Name).NotEmpty().WithMessage("Broker Name Is Required");
            RuleFor(x => x.Address).NotEmpty().WithMessage("Broker Address Is Required");
            RuleFor(x => x.Port).NotEmpty().WithMessage("Broker Port Is Required");
            
        }
    }
}
