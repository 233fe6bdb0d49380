// Stand-in for the ATAS platform SDK (OFT.Attributes): the attributes the indicators carry.
using System;

namespace OFT.Attributes
{
    /// <summary>Link to the indicator's help page, shown by the platform's settings panel.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class HelpLinkAttribute : Attribute
    {
        public HelpLinkAttribute(string url) => Url = url;

        public string Url { get; }
    }
}
