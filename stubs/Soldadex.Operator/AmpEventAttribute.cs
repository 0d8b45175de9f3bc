// Stands in for the analytics marker [AmpEvent("name")]: names the event a method describes; it does nothing by itself.
using System;

namespace Soldadex.Operator
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class AmpEventAttribute : Attribute
    {
        public string Name { get; }

        public AmpEventAttribute(string name)
        {
            Name = name;
        }
    }
}
