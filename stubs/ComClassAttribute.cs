// Stand-in for Microsoft.VisualBasic.ComClassAttribute of the .NET Framework's Microsoft.VisualBasic.dll.
// Debian's Mono has no Microsoft.VisualBasic.dll, and the NuGet package Microsoft.VisualBasic 10.3.0 that
// this project uses instead lacks this one attribute. It only carries the three COM GUIDs of a class.
using System;

namespace Microsoft.VisualBasic
{
    [AttributeUsage(AttributeTargets.Class)]
    internal sealed class ComClassAttribute : Attribute
    {
        public ComClassAttribute(string classID, string interfaceID, string eventId)
        {
        }
    }
}
