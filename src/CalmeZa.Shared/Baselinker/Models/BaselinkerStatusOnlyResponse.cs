/*
 * Response with only the shared status fields and no payload.
 */
using System.Text.Json.Serialization;

namespace CalmeZa.Shared.Baselinker.Models
{
    public class BaselinkerStatusOnlyResponse : BaselinkerResponseStatusBase
    {
    }
}
