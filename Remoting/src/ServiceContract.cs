/*
 * Marker attributes with no data, tagging service interfaces and their methods or events.
 */
using System;

namespace Remoting
{
    [AttributeUsage(AttributeTargets.Interface)]
    public class ServiceContract : Attribute
    {
        public ServiceContract() { }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Event)]
    public class ServiceMethod : Attribute
    {
        public ServiceMethod() { }
    }
}
