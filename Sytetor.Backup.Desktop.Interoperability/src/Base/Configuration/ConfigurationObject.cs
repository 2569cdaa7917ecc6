/*
 * Base classes for configuration objects that change by validating a new state and copying it into
 * an existing instance. Update clones the current object, lets the caller edit the clone, runs
 * Validate on it and then hands it to Apply. Apply rejects null and treats an equal object as a
 * successful no-op. Otherwise it copies fields through the overridable ApplyInternal and, when the
 * change event is wanted, raises OnChanged with a snapshot of the previous state. Subclasses
 * supply Category and UpdateEventTopicKey and copy their own fields.
 */
using System;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.Event;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Domains.Common.Interaction.TopicKeyStore;
using Sytetor.Backup.Desktop.Interoperability.Domains.Configuration.Model;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Configuration;

public abstract class ConfigurationObject : IConfigurationObject
{
    [SerializationInstructions(SerializationType.None)]
    public abstract ConfigurationCategory Category { get; }

    [SerializationInstructions(SerializationType.None)]
    public abstract ConfigurationTopic UpdateEventTopicKey { get; }

    [SerializationInstructions(SerializationType.None)]
    public ConfigurationSource Source { get; set; }
    public DateTime UpdateDate { get; set; }
    public DateTime LastRefreshDate { get; set; }

    /// <summary>
    /// By default this accepts everything and reports "OK". Update relies on an override of this
    /// parameterless form to reject bad edits.
    /// </summary>
    public virtual bool Validate(out string resultMessage)
    {
        resultMessage = "OK";
        return true;
    }

    /// <summary>
    /// Also accepts everything by default; neither class here calls this overload.
    /// </summary>
    public virtual bool Validate(IGlobalConfiguration overallConfiguration, out string resultMessage)
    {
        resultMessage = "OK";
        return true;
    }

    public virtual bool HasChanges(IConfigurationObject configurationToCheck)
    {
        // A null argument counts as unchanged. Only UpdateDate, Category and Source are compared,
        // so objects that differ only in LastRefreshDate or in subclass fields report no changes.
        return configurationToCheck != null && (UpdateDate != configurationToCheck.UpdateDate ||
                                                configurationToCheck.Category != Category ||
                                                Source != configurationToCheck.Source);
    }
}

/// <summary>
/// The constraint makes TConfigurationModel the concrete subclass itself, so Clone, Apply and
/// OnChanged work with that type directly.
/// </summary>
public abstract class ConfigurationObject<TConfigurationModel> :
    ConfigurationObject,
    IConfigurationObject<TConfigurationModel>
    where TConfigurationModel : ConfigurationObject<TConfigurationModel>
{
    public event ChangeEventHandler<TConfigurationModel> OnChanged;

    /// <summary>
    /// Edits a clone, so a failed validation leaves this instance untouched. Only the parameterless
    /// Validate runs here, not the overload taking the global configuration. fireChangeEvent is
    /// passed on to Apply.
    /// </summary>
    public virtual bool Update(IComponent changeSource, Action<TConfigurationModel> action,
        out ComponentExceptionBase exception, bool fireChangeEvent = true)
    {
        var newValue = Clone();

        action(newValue);

        if (!newValue.Validate(out var resultMessage))
        {
            exception = new ComponentExceptionBase(changeSource, resultMessage);
            return false;
        }

        // A failed Apply hands out its exception; on success exception is null, which is also what
        // the return value tests.
        exception = Apply(changeSource, newValue, out var outerException, fireChangeEvent) == false ? outerException : null;

        return exception == null;
    }

    public bool Apply(IComponent changeSource, TConfigurationModel newConfiguration,
        out ComponentExceptionBase exception, bool fireChangeEvent = true)
    {
        // Checks run in order: null is an error. An object equal to this one (by reference unless
        // Equals is overridden) succeeds without copying or firing the event. Anything else is
        // copied in.
        if (newConfiguration == null)
            exception = new ComponentExceptionBase(changeSource, "The specified configuration has null value!");
        else if (Equals(newConfiguration))
            exception = null;
        else if (ApplyInternal(newConfiguration, out var resultMessage, out var oldValue, fireChangeEvent))
        {
            // The old value passed is a copy taken before ApplyInternal ran, so handlers see the
            // previous fields.
            if (fireChangeEvent)
                OnChange(oldValue, newConfiguration, changeSource);

            exception = null;
        }
        else
        {
            exception = new ComponentExceptionBase(changeSource, resultMessage);
        }

        return exception == null;
    }


    /// <summary>
    /// Copies only the three shared fields. Subclasses with their own fields override this, and a
    /// false return with a message makes Apply report failure with that message.
    /// </summary>
    protected virtual bool ApplyInternal(TConfigurationModel newConfiguration, out string resultMessage)
    {
        UpdateDate = newConfiguration.UpdateDate;
        Source = newConfiguration.Source;
        LastRefreshDate = newConfiguration.LastRefreshDate;

        resultMessage = "OK";

        return true;
    }

    /// <summary>
    /// Takes the pre-change snapshot only when an event will fire, so applying with fireChangeEvent
    /// false skips the clone and leaves oldValue null.
    /// </summary>
    private bool ApplyInternal(TConfigurationModel newConfiguration, out string resultMessage,
        out TConfigurationModel oldValue, bool keepOldValue)
    {
        oldValue = keepOldValue ? Clone() : null;
        return ApplyInternal(newConfiguration, out resultMessage);
    }

    protected virtual TConfigurationModel Clone()
    {
        return ObjectExtensions.Clone<TConfigurationModel>(this as TConfigurationModel);
    }

    protected virtual void OnChange(TConfigurationModel oldValue, TConfigurationModel newValue,
        IComponent changeSource)
    {
        // With no subscribers nothing happens. Handlers run synchronously on the caller's thread,
        // before Apply returns.
        OnChanged?.Invoke(oldValue, newValue, changeSource);
    }
}
