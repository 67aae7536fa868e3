// Stand-in for the runtime's own part of COM events. On Windows, adding a handler to an event of a
// coclass makes the runtime create the provider that the _Event interface's
// ComEventInterfaceAttribute names, over the server object; Mono does none of that.
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Stubs
{
    public static class ComEvents
    {
        // T is an _Event interface, such as _IPortSnifferServerEvents_Event.
        public static T Of<T>(object server)
        {
            var attribute = (ComEventInterfaceAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(ComEventInterfaceAttribute));
            return (T)Activator.CreateInstance(attribute.EventProvider,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { server }, null);
        }
    }
}
