/*
 * Declares the sender-plus-arguments delegate for notification update events.
 */
namespace CalmeZa.Shared.Utilities;

public delegate void NotificationUpdatedEventHandler(object sender, NotificationUpdatedEventArgs e);
