// Stands in for ServiceStack.DataAnnotations.IgnoreAttribute of the ServiceStack.Interfaces
// package, which no registry here serves. AbstractJitMapper marks properties with it.
using System;

namespace ServiceStack.DataAnnotations
{
    /// <summary>
    /// Marks a property that ServiceStack serializers leave out.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Class)]
    public class IgnoreAttribute : Attribute
    {
    }
}
