/*
 * Describes a device parameter tied to publish and subscribe topics. Its validator's rules depend
 * on the topic type and on a parameter type supplied from outside the object.
 */
using FluentValidation;

namespace PharmaApi.Dtos
{
    public class DeviceParameterDto
    {
        public long? Id { get; set; }
        public long? DeviceId { get; set; }
        public string? Name { get; set; }
        public long? ParameterId { get; set; }
        public long? UomId { get; set; }
        public string? PublishTopicName { get; set; }
        public string? SubscribeTopicName { get; set; }
        public long? TopicTypeId { get; set; }

        public class DeviceParameterDtoValidator : AbstractValidator<DeviceParameterDto>
        {
            /// <summary>
            /// ParameterType is captured by the When condition, so a validator must be built with
            /// the value to check against. A null ParameterType also counts as not 1, so UomId is
            /// then required.
            /// </summary>
            public DeviceParameterDtoValidator(long? ParameterType)
            {
                RuleFor(x => x.DeviceId).NotEmpty().WithMessage("Device Is Required");
                RuleFor(x => x.Name).NotEmpty().WithMessage("Device Parameter Name Is Required");
                RuleFor(x => x.ParameterId).NotEmpty().WithMessage("Parameter Is Required");
                When(x => ParameterType != 1, () => { RuleFor(x => x.UomId).NotEmpty().WithMessage("Uom Is Required"); });
                RuleFor(x => x.TopicTypeId).NotEmpty().WithMessage("Topic Type Is Required");
                // TopicTypeId 1 needs a publish name, 2 needs a subscribe name, and 3 needs both.
                When(x => x.TopicTypeId == 1 || x.TopicTypeId == 3, () => { RuleFor(x => x.PublishTopicName).NotEmpty().WithMessage("Publish Topic Name Is Required"); });
                When(x => x.TopicTypeId == 2 || x.TopicTypeId == 3, () => { RuleFor(x => x.SubscribeTopicName).NotEmpty().WithMessage("Subscribe Topic Name Is Required"); });
                When(x => x.TopicTypeId == 3 && string.IsNullOrEmpty(x.SubscribeTopicName) == false, () =>
                {
                    // The string comparison is ordinal and case-sensitive, so "a/b" and "A/B" pass
                    // as different names.
                    RuleFor(x => x.PublishTopicName).Must((dto, publish) => publish != dto.SubscribeTopicName).WithMessage("Publish And Subscribe Topic Name Must Be Different");
                });
            }
        }
    }
}
