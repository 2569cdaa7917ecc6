/*
 * Builds two kinds of object for activities: component and activity exceptions, and the input and
 * output messages that carry data into and out of an activity. The exception methods pass their
 * arguments straight to constructors and add nothing. The message methods fill the same header
 * fields on each message, then add the caller's source, topic and characteristics. The typed
 * overloads also set Data, and output messages add the exception and a success flag. No method
 * reads or writes factory state, so the calls need no order and can be made independently.
 */
using System;
using System.Threading;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;
using Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;
using Sytetor.Backup.Desktop.Interoperability.Base.Factory;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Behavior;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Message;

namespace Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;

/// <summary>
/// Every built message gets a new Guid, local time, no cancellation token and Information type.
/// </summary>
public class ActivityMessageFactory : MessageFactory, IActivityMessageFactory
{
    #region BuiltInExceptionCreation
    /// <summary>
    /// innerException defaults to null, so the exception can be made with no wrapped cause.
    /// </summary>
    public ComponentExceptionBase CreateComponentException(IComponent source, string exceptionMessage,
        Exception innerException = null)
    {
        return new ComponentExceptionBase(source, exceptionMessage, innerException);
    }

    /// <summary>
    /// Every descriptive argument, including errorCode and name, goes to the ActivityException
    /// constructor as given, with no checks here.
    /// </summary>
    public ActivityException CreateActivityException(IComponent source, ActivityOrigin origin, ActivityDomain domain,
        ActivityCharacteristics characteristics, ActivityExceptionType type, long errorCode, string name,
        string exceptionMessage, Exception innerException = null)
    {
        return new ActivityException(source, origin, domain, characteristics, type, errorCode, name,
            exceptionMessage, innerException);
    }

    /// <summary>
    /// Works like the untyped overload, but the exception also carries a subject of type TSubject.
    /// </summary>
    public ActivityException<TSubject> CreateActivityException<TSubject>(IComponent source, TSubject subject,
        ActivityOrigin origin, ActivityDomain domain, ActivityCharacteristics characteristics,
        ActivityExceptionType type, long errorCode, string name,
        string exceptionMessage, Exception innerException = null)
    {
        return new ActivityException<TSubject>(source, subject, origin, domain, characteristics, type, errorCode, name,
            exceptionMessage, innerException);
    }
    #endregion

    #region BuiltInActivityIOOperations
    /// <summary>
    /// The caller's characteristics are copied onto the input message.
    /// </summary>
    public IActivityInput CreateActivityInput(object source, string topic, BehavioralCharacteristics characteristics)
    {
        // Id comes from Guid.NewGuid on each call, so two inputs built from identical arguments
        // still differ.
        return new ActivityInput
        {
            Id = Guid.NewGuid(),
            Type = MessageType.Information,
            Date = DateTime.Now,
            CancellationToken = CancellationToken.None,
            Source = source,
            Topic = topic,
            Characteristics = characteristics
        };
    }
    
    public IActivityInput<TInputData> CreateActivityInput<TInputData>(
        object source, 
        TInputData inputData,
        string topic,
        BehavioralCharacteristics characteristics)
    {
        // inputData is stored as Data exactly as given; null is accepted when TInputData allows
        // it.
        return new ActivityInput<TInputData>
        {
            Id = Guid.NewGuid(),
            Type = MessageType.Information,
            Date = DateTime.Now,
            CancellationToken = CancellationToken.None,
            Source = source,
            Topic = topic,
            Characteristics = characteristics,
            Data = inputData
        };
    }

    /// <summary>
    /// The caller's characteristics are copied onto the output message.
    /// IsSuccessful is true only when exception is null.
    /// </summary>
    public IActivityOutput CreateActivityOutput(
        object source,
        Exception exception = null,
        string topic = null,
        BehavioralCharacteristics characteristics = BehavioralCharacteristics.Information)
    {
        // Type stays MessageType.Information even when exception is non-null, so only Exception
        // and IsSuccessful show failure. For example, passing an exception with the default
        // arguments yields Type Information, Characteristics Information and IsSuccessful false.
        return new ActivityOutput
        {
            Id = Guid.NewGuid(),
            Type = MessageType.Information,
            Date = DateTime.Now,
            CancellationToken = CancellationToken.None,
            Source = source,
            Topic = topic,
            Characteristics = characteristics,
            Exception = exception,
            IsSuccessful = exception == null
        };
    }
    
    /// <summary>
    /// As with the untyped output, characteristics are copied and success means no exception.
    /// </summary>
    public IActivityOutput<TOutputData> CreateActivityOutput<TOutputData>(
        object source,
        TOutputData outputData,
        Exception exception = null,
        string topic = null,
        BehavioralCharacteristics characteristics = BehavioralCharacteristics.Information)
    {
        // outputData is stored even when exception is set, so a failed output can still carry data
        // alongside IsSuccessful false.
        return new ActivityOutput<TOutputData>
        {
            Id = Guid.NewGuid(),
            Type = MessageType.Information,
            Date = DateTime.Now,
            CancellationToken = CancellationToken.None,
            Source = source,
            Topic = topic,
            Characteristics = characteristics,
            Data = outputData,
            Exception = exception,
            IsSuccessful = exception == null
        };
    }
    #endregion
}
