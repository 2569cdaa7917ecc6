/*
 * Stateful event carrying a SynchronizationRequest. The static TopicKey and the overridden
 * TopicKeyInternal both return FolderBackupTopic.SynchronizationRequested, so the topic is
 * available with or without an instance.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Event;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Model;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.FolderBackup.Event
{
    public class SynchronizationRequestedEvent : StatefulEventBase<SynchronizationRequest, FolderBackupTopic>
    {
        override protected FolderBackupTopic TopicKeyInternal => TopicKey;

        static public FolderBackupTopic TopicKey => FolderBackupTopic.SynchronizationRequested;
    }
}
