/*
 * Event severities as a smart enum; a member's value, 1 to 3, is what Event.EventTypeId stores,
 * and the private constructor allows no other members.
 */
using Ardalis.SmartEnum;

namespace Lorlara.PowerAssist.DataManagement.Database.Enums
{
    public sealed class EventTypes : SmartEnum<EventTypes>
    {
        public static readonly EventTypes Informational = new(nameof(Informational), 1);
        public static readonly EventTypes Warning = new(nameof(Warning), 2);
        public static readonly EventTypes Critical = new(nameof(Critical), 3);

        private EventTypes(string name, int value) : base(name, value)
        {
        }
    }
}
