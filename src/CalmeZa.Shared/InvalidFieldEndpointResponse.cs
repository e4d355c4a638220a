/*
 * Carries one validation error: the failing property name and its message.
 */
namespace CalmeZa.Shared
{
    public class InvalidFieldEndpointResponse
    {
        public string PropertyName { get;set; }
        public string Message { get; set; }
    }
}
