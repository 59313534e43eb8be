/*
 * Holds one device parameter reading made of an id, a string value and a numeric timestamp, with a
 * nested FluentValidation validator that requires all three.
 */
using FluentValidation;

namespace PharmaMqtt.MQTTDefine
{
    public class SystemMqttReceive
    {
        public long? DeviceParameterId { get; set; }
        public string? Value { get; set; }
        public long? DateTime { get; set; }
        public class SystemMqttReceiveValidator : AbstractValidator<SystemMqttReceive>
        {
            public SystemMqttReceiveValidator()
            {
                // NotEmpty fails on null or 0 for the numeric fields, and on null, empty or
                // whitespace for Value.
                RuleFor(x => x.DeviceParameterId)
                    .NotEmpty().WithMessage("Device Parameter Id Is Required");
                RuleFor(x => x.Value)
                    .NotEmpty().WithMessage("Value Is Required");
                RuleFor(x => x.DateTime)
                    .NotEmpty().WithMessage("Date Time Is Required");
            }
        }
    }
}
