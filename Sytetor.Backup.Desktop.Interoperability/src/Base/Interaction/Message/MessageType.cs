/*
 * The kind of a message: notification, information, request or response.
 */
namespace Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

public enum MessageType
{
    Notification,
    Information,
    Request,
    Response
}
