/*
 * Stand-in for the MessageRpc.Net attributes that mark the endpoint-protection contract; the real
 * RPC library is not served here. It holds only the attributes and enums the contract uses.
 */
using System;

namespace MessageRpc.Net
{
    public enum SecurityLevel
    {
        Restricted,
        Private,
    }

    public enum EventsOrder
    {
        Front,
        Back,
    }

    [AttributeUsage(AttributeTargets.All)]
    public class SecurityAttribute : Attribute
    {
        public SecurityAttribute(SecurityLevel level, string tag = null)
        {
            Level = level;
            Tag = tag;
        }

        public SecurityLevel Level { get; }

        public string Tag { get; }
    }

    [AttributeUsage(AttributeTargets.Interface)]
    public class SupportMultipleInstancesAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.All)]
    public class EventsAttribute : Attribute
    {
        public EventsAttribute(EventsOrder order)
        {
            Order = order;
        }

        public EventsOrder Order { get; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class ResponseTimeoutAttribute : Attribute
    {
        public ResponseTimeoutAttribute(int milliseconds)
        {
            Milliseconds = milliseconds;
        }

        public int Milliseconds { get; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class EppDocumentation : Attribute
    {
        public string Documentation { get; set; }
    }
}
