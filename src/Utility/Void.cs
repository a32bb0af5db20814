namespace Elvatra.Common.Utility
{
    /// <summary>
    /// The unit type: a value that carries no information, for generic code that needs a type
    /// where there is nothing to pass or return.
    /// </summary>
    public struct Void
    {
    }
}
