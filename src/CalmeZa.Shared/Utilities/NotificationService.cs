/*
 * Holds one current alert (a type and a message) plus a visibility flag. NotificationUpdated is
 * raised after every change so subscribers can re-read the properties.
 */
namespace CalmeZa.Shared.Utilities
{
    public class NotificationService
    {
        public event NotificationUpdatedEventHandler NotificationUpdated;
        public bool ShouldShow { get; private set; }
        public string AlertType { get; private set; } = "";
        public string AlertMessage { get; private set; } = "";

        public void SetAlert(string type, string message)
        {
            AlertType = type;
            AlertMessage = message;
            ShouldShow = true;
            // Raised only after all three properties are set, so handlers see the complete new
            // alert.
            NotificationUpdated?.Invoke(this, new NotificationUpdatedEventArgs());
        }

        public void DismissAlert()
        {
            // Dismissing only hides the alert; type and message stay until the next SetAlert.
            ShouldShow = false;
            NotificationUpdated?.Invoke(this, new NotificationUpdatedEventArgs());
        }
    }
}
