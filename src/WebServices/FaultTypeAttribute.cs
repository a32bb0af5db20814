namespace Elvatra.Common.WebServices
{
    /// <summary>
    /// Marks a fault type that may appear in a 400 response body.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
    public sealed class FaultTypeAttribute : Attribute
    {
        private readonly Type type;

        public Type Type => type;
    }
}
