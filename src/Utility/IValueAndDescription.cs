/*
 * Read-only pairing of a covariant value with a text description.
 */
namespace Elvatra.Common.Utility;

    internal interface IValueAndDescription<out T>
    {
        T Value { get; }

        string Description { get; }
    }
