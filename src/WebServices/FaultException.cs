/*
 * Exception carrying a deserialized fault object from the service; its message appends the
 * object's ToString, or "null".
 */
namespace Elvatra.Common.WebServices
{
    public class FaultException : Exception
    {
        private readonly object? faultDto;

        public FaultException(object? faultDto)
            : base("The service answered with a fault: " + (faultDto?.ToString() ?? "null"))
        {
            this.faultDto = faultDto;
        }

        public object? FaultDto => faultDto;
    }
}
