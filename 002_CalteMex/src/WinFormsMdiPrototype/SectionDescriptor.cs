using System;

namespace WinFormsMdiPrototype
{
    /// <summary>
    /// One section of a record window: the control type that edits it, its display title (Tag),
    /// its key (Name, unique ignoring case) and its help context id.
    /// </summary>
    public sealed record SectionDescriptor(Type ControlType, string Tag, string Name, int HelpContextId);
}
