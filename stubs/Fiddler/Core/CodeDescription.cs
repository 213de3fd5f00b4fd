// Stand-in for outside code: the host program's engine marks its public members with this
// attribute; the class explorers list the members that carry it, with the text as tooltip.
using System;

namespace Fiddler
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class CodeDescription : Attribute
    {
        public CodeDescription(string desc)
        {
            Description = desc;
        }

        public string Description { get; private set; }
    }
}
