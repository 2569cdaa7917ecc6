/*
 * Contract for a configuration section that can be validated, compared and replaced. The
 * non-generic interface carries metadata that is marked SerializationType.None: the source, the
 * category and the topic key for update events. It also carries update and refresh timestamps.
 * Validate comes in two forms, one checking the section alone and one checking it against the
 * global configuration. The generic form adds an OnChanged event and two ways to change the model:
 * Apply with a whole new model or Update with an action that edits it. Both report failure through
 * a bool and an out exception, and either can suppress the change event.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Event;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Configuration
{

    public interface IConfigurationObject
    {
        [SerializationInstructions(SerializationType.None)]
        ConfigurationSource Source { get; set; }

        [SerializationInstructions(SerializationType.None)]
        ConfigurationCategory Category { get; }

        [SerializationInstructions(SerializationType.None)]
        ConfigurationTopic UpdateEventTopicKey { get; }

        DateTime UpdateDate { get; set; }
        DateTime LastRefreshDate { get; set; }


        bool Validate(out string? resultMessage);
        bool Validate(IGlobalConfiguration overallConfiguration, out string? resultMessage);

        bool HasChanges(IConfigurationObject configurationToCheck);

    }

    public interface IConfigurationObject<TConfigurationModel> : IConfigurationObject
    {
        public event ChangeEventHandler<TConfigurationModel>? OnChanged;

        bool Apply(IComponent? changeSource, TConfigurationModel newConfiguration, out ComponentExceptionBase? exception, bool fireChangeEvent = true);
        bool Update(IComponent? changeSource, Action<TConfigurationModel> configureAction, out ComponentExceptionBase? exception, bool fireChangeEvent = true);
    }
}
