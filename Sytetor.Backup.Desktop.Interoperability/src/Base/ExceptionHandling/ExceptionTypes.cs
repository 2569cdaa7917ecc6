/*
 * Defines component exceptions that record the component that raised them and, at construction,
 * walk the call stack to build a condensed trace and the name of the first method from a sytetor
 * assembly. ActivityException adds classification fields that the constructor sets once, lets
 * callers decorate the message with a prefix and suffix through Alter, and converts to and from a
 * generic variant carrying a subject by creating a new exception that copies every field.
 * ResourceException instead exposes settable enum Activity and Type values.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Sytetor.Backup.Desktop.Interoperability.Base.Audit;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Component;

namespace Sytetor.Backup.Desktop.Interoperability.Base.ExceptionHandling;

public class ComponentExceptionBase : Exception
{
    /// <summary>
    /// These two fields are set only through ActivityException.Alter and are read by the Message
    /// override.
    /// </summary>
    protected string MessagePrefix;
    protected string MessageSuffix;

    public ComponentExceptionBase(IComponent source,
        string exceptionMessage, Exception? innerException = null) : base(exceptionMessage, innerException)
    {
        SourceComponent = source;
        // Source holds the component's full type name, or null when no component is given.
        base.Source = source?.GetType().FullName;
        SourceComponent = source;

        // The trace is captured here, so it reflects where the exception was constructed rather
        // than where it is later thrown.
        StackTraceAltered = GetStackTrace();
    }

    public override string Message
    {
        // A blank prefix or suffix is dropped; otherwise each is joined by one space, e.g. prefix
        // "Upload:" with base "timed out" gives "Upload: timed out".
        get => (string.IsNullOrWhiteSpace(MessagePrefix) ? "" : MessagePrefix + ' ') + base.Message +
               (string.IsNullOrWhiteSpace(MessageSuffix) ? "" : ' ' + MessageSuffix);
    }

    public IComponent SourceComponent { get; set; }

    private MethodBase SourceMethod { get; set; }

    private string SourceMethodName { get; set; }

    private string StackTraceAltered { get; set; }

    private string GenerateStackTrace()
    {
        var frames = (new StackTrace(true)).GetFrames()?.Select(frame => frame.ToString()).ToList();
        return string.Join(Environment.NewLine, frames ?? Array.Empty<string>().AsEnumerable());
    }

    private string GetStackTrace()
    {
        // Skips the three innermost frames, which include this method and the base constructor,
        // and captures file and line data.
        var trace = new StackTrace(3, true);
        var frames = trace.GetFrames()?.Select(frame =>
        {
            var currentMethod = frame.GetMethod();
            var method = currentMethod.ReflectedType?.Name.TrimStart('<') ?? currentMethod.Name;

            // For a MoveNext frame the name comes from the reflected type, cut at its first '>',
            // so a type named <SaveAsync>d__4 reports SaveAsync; other frames keep their own
            // method name.
            method = currentMethod.Name.ToLowerInvariant() == "movenext" ? method.Contains('>') ? method.Remove(method.IndexOf('>'), method.Length - method.IndexOf('>')) : method : currentMethod.Name;

            // Climbs to the outermost declaring type, so frames from nested types are reported
            // under their containing class.
            var declaringType = currentMethod.DeclaringType;
            while (declaringType?.DeclaringType != null) declaringType = declaringType.DeclaringType;

            var signature = new
            {
                ReflectedType = currentMethod, Name = method,
                Parameters = string.Join(", ",
                    currentMethod.GetParameters()
                        ?.Select(parameter => $"{parameter.ParameterType.Name} {parameter.Name}")),
                Method = declaringType,
                Assembly = currentMethod.Module.Assembly.FullName.ToLowerInvariant(),
                Frame = frame
            };

            return signature;
        }).ToList();

        var subset = frames?.Where(frame => frame.Assembly.StartsWith("sytetor")).ToList();
        var externalSubset = subset?.Where(frame => !frame.Assembly.Contains("interoperability")).ToList();
        // If no frame belongs to a matching assembly, methodFrame is null and SourceMethodName
        // stays unset.
        var methodFrame = subset.FirstOrDefault();

        // Combines the outermost type's full name with the resolved name of the first frame whose
        // lowercased assembly name starts with "sytetor".
        if (methodFrame != null)
            SourceMethodName = methodFrame.Method.FullName + "." + methodFrame.Name;

        // Only frames with a known line number, which requires symbol data, appear in the returned
        // trace.
        return string.Join(Environment.NewLine,
            frames.Where(item => item.Frame.GetFileLineNumber() > 0).Select(item =>
                $"  at {item.Method?.FullName}.{item.Name}({item.Parameters}) in {item.Frame.GetFileName()}:line {item.Frame.GetFileLineNumber()}{Environment.NewLine}"));
    }
}

public class ResourceException<TResource, TException> : ComponentExceptionBase where TResource : Enum
    where TException : Enum
{
    public ResourceException(IComponent source, string exceptionMessage, Exception? innerException = null) : base(source,
        exceptionMessage,
        innerException)
    {
    }

    /// <summary>
    /// Activity and Type are not set by the constructor; callers assign them after creation.
    /// </summary>
    public TResource Activity { get; set; }

    public TException Type { get; set; }
}

public class ActivityException : ComponentExceptionBase
{
    public ActivityException(IComponent source, ActivityOrigin origin, ActivityDomain domain,
        ActivityCharacteristics characteristics, ActivityExceptionType type, long errorCode, string name,
        string exceptionMessage, Exception? innerException = null) : base(source,
        exceptionMessage,
        innerException)
    {
        Origin = origin;
        Domain = domain;
        Characteristics = characteristics;
        Type = type;
        ErrorCode = errorCode;
        Name = name;
    }

    public ActivityOrigin Origin { get; }

    public ActivityDomain Domain { get; }

    public ActivityCharacteristics Characteristics { get; }

    public ActivityExceptionType Type { get; }

    public long ErrorCode { get; }
    
    public string Name { get; }

    /// <summary>
    /// A null argument leaves that part unchanged, the marker "[CLEAR]" resets it to null, and any
    /// other value replaces it; the same instance is returned for chaining.
    /// </summary>
    public ActivityException Alter(string? messagePrefix = null, string? messageSuffix = null)
    {
        if (messagePrefix is not null)
            MessagePrefix = messagePrefix == "[CLEAR]" ? null : messagePrefix;

        if (messageSuffix is not null)
            MessageSuffix = messageSuffix == "[CLEAR]" ? null : messageSuffix;

        return this;
    }

    /// <summary>
    /// Passes the decorated Message as the new base message without copying the prefix or suffix,
    /// so the decoration appears once; the new instance records a fresh trace from this call.
    /// </summary>
    public ActivityException<TSubject> AttachSubject<TSubject>(TSubject subject) =>
        new(SourceComponent, subject, Origin, Domain, Characteristics, Type, ErrorCode, Name, Message, InnerException);
}

public class ActivityException<TSubject> : ActivityException
{
    public ActivityException(IComponent source, TSubject subject, ActivityOrigin origin, ActivityDomain domain,
        ActivityCharacteristics characteristics, ActivityExceptionType type,
        long errorCode, string name, string exceptionMessage, Exception? innerException = null) : base(source,
        origin, domain, characteristics, type, errorCode, name, exceptionMessage, innerException)
    {
        Subject = subject;
    }

    public TSubject Subject { get; }

    /// <summary>
    /// Builds a new non-generic exception the same way and drops the subject; any prefix and suffix
    /// are carried as plain message text.
    /// </summary>
    public ActivityException DetachSubject() =>
        new(SourceComponent, Origin, Domain, Characteristics, Type, ErrorCode, Name, Message, InnerException);
}
