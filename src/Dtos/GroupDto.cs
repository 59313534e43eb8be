/*
 * Describes a named group with an optional list of member devices. The group validator hands each
 * list entry to the device validator.
 */
using FluentValidation;
using System.Collections.Generic;

namespace PharmaApi.Dtos
{
    public class GroupDto
    {
        public long? Id { get; set; }
        public string? Name { get; set; }
        public long? GroupId { get; set; }
        public List<GroupDeviceDto>? GroupDeviceDtos { get; set; }

        public class GroupDtoValidator : AbstractValidator<GroupDto>
        {
            public GroupDtoValidator() 
            {
                RuleFor(x => x.Name).NotEmpty().WithMessage("Group Name Is Required");
                // A null list skips the per-device rules, and an empty list passes because
                // RuleForEach has no entries to check, so a group with no devices is valid.
                When(x => x.GroupDeviceDtos != null, () =>
                {
                    RuleForEach(x => x.GroupDeviceDtos).SetValidator(new GroupDeviceDto.GroupDeviceDtoValidator()).WithMessage("Group Device Are Required And Must Have Valid Values.");
                });
            }
        }
    }

    public class GroupDeviceDto
    {
        public long? DeviceId { get; set; }

        public class GroupDeviceDtoValidator : AbstractValidator<GroupDeviceDto>
        {
            public GroupDeviceDtoValidator()
            {
                RuleFor(x => x.DeviceId).NotEmpty().WithMessage("Device Is Required");
            }
        }
    }
}
