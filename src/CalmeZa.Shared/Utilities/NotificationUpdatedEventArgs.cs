/*
 * Carries no data; handlers read the state from the sender.
 */
namespace CalmeZa.Shared.Utilities
{
    public class NotificationUpdatedEventArgs
    {
    }
}
