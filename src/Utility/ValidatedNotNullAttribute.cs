using System;

namespace Elvatra.Common.Utility
{
    /// <summary>
    /// Marks a parameter that the method checks for null, for code analysis.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    internal sealed class ValidatedNotNullAttribute : Attribute
    {
    }
}
