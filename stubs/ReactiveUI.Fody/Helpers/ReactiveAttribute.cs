/*
 * Stand-in of ReactiveUI.Fody's [Reactive] attribute: the weaver in ../Weaver makes the setter of
 * each auto-property that carries it raise the change notification.
 */
using System;

namespace ReactiveUI.Fody.Helpers
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
