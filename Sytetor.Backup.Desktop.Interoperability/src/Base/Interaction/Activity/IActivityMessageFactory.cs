/*
 * Declares the construction of component exceptions, activity exceptions and activity input and
 * output messages, on top of generic message creation. Inputs and outputs come in untyped and
 * typed forms, and their topic and behavioral flags are optional.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;

public interface IActivityMessageFactory : IMessageFactory
{
    public ComponentExceptionBase CreateComponentException(
        IComponent source,
        string exceptionMessage,
        Exception innerException = null);

    /// <summary>
    /// Every descriptive field of an activity exception is required; only the inner exception is
    /// optional.
    /// </summary>
    public ActivityException CreateActivityException(
        IComponent source,
        ActivityOrigin origin,
        ActivityDomain domain,
        ActivityCharacteristics characteristics,
        ActivityExceptionType type,
        long errorCode,
        string name,
        string exceptionMessage,
        Exception innerException = null);

    /// <summary>
    /// The generic overload also carries a subject of type TSubject. This yields the
    /// ActivityException&lt;TSubject&gt; that IExceptionHandler, its inspector and its processor
    /// take.
    /// </summary>
    public ActivityException<TSubject> CreateActivityException<TSubject>(
        IComponent source,
        TSubject subject,
        ActivityOrigin origin,
        ActivityDomain domain,
        ActivityCharacteristics characteristics,
        ActivityExceptionType type,
        long errorCode,
        string name,
        string exceptionMessage,
        Exception innerException = null);
    
    /// <summary>
    /// Topic defaults to null, and characteristics defaults to Information, the zero value with no
    /// behavior flag set.
    /// </summary>
    public IActivityInput CreateActivityInput(
        object source,
        string topic = null,
        BehavioralCharacteristics characteristics = BehavioralCharacteristics.Information);

    public IActivityInput<TInputData> CreateActivityInput<TInputData>(
        object source,
        TInputData inputData,
        string topic = null,
        BehavioralCharacteristics characteristics = BehavioralCharacteristics.Information);

    /// <summary>
    /// The output overloads take an optional exception placed before the topic, so the untyped form
    /// can report an exception with no data.
    /// </summary>
    public IActivityOutput CreateActivityOutput(
        object source,
        Exception exception = null,
        string topic = null,
        BehavioralCharacteristics characteristics = BehavioralCharacteristics.Information);

    public IActivityOutput<TOutputData> CreateActivityOutput<TOutputData>(
        object source,
        TOutputData outputData,
        Exception exception = null,
        string topic = null,
        BehavioralCharacteristics characteristics = BehavioralCharacteristics.Information);
}
