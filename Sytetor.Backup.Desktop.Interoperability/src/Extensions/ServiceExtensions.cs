/*
 * Every check but ThrowIfNotNull returns its input unchanged when it passes, and the response
 * helpers build on one another: ThrowIfFailed vets the response first, then a second check tests
 * its Data. The composed helpers that take a message reuse it for both steps, so the same text is
 * thrown whether the activity failed or its data was wrong. The class keeps no state between
 * calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using Sytetor.Backup.Desktop.Interoperability.Base.Interaction.Activity;

namespace Sytetor.Backup.Desktop.Interoperability.Extensions;

/// <summary>
/// Guard helpers that turn an unexpected value or a failed response into an exception. A failed
/// response throws the exception it carries, so its type and error code reach the caller; other
/// checks throw an InvalidOperationException with the given message. Each returns what it checked,
/// so it can be chained.
/// </summary>
public static class ServiceExtensions
{
    public static T ThrowIf<T>(this T value, T unexpected, string? message = null)
    {
        // The default comparer uses IEquatable<T> when present and treats two nulls as equal, so
        // ThrowIf(null) throws on a null value.
        if (EqualityComparer<T>.Default.Equals(value, unexpected))
            throw new InvalidOperationException(message ?? $"Unexpected value: {value}");

        return value;
    }

    public static T ThrowIfNot<T>(this T value, T expected, string? message = null)
    {
        if (!EqualityComparer<T>.Default.Equals(value, expected))
            throw new InvalidOperationException(message ?? $"Expected {expected}, found {value}");

        return value;
    }

    public static T ThrowIfNull<T>(this T value, string? message = null)
    {
        if (value is null)
            throw new InvalidOperationException(message ?? "Unexpected null value");

        return value;
    }

    /// <summary>
    /// A non-null exception becomes the inner exception of the one thrown.
    /// </summary>
    public static void ThrowIfNotNull<T>(this T value, string? message = null)
    {
        // A value that is not an Exception gives a null inner exception, and only its ToString
        // text reaches the message.
        if (value is not null)
            throw new InvalidOperationException(message ?? $"Unexpected value: {value}", value as Exception);
    }

    /// <summary>
    /// This one throws ArgumentException tagged with paramName and always uses its fixed text.
    /// </summary>
    public static string ThrowIfNullOrWhiteSpace(this string value, string paramName)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("The value can not be empty.", paramName);

        return value;
    }

    public static TResponse ThrowIfFailed<TResponse>(this TResponse response, string? message = null)
        where TResponse : IActivityOutput
    {
        if (response is null)
            throw new InvalidOperationException(message ?? "No response");

        if (!response.IsSuccessful)
        {
            if (response.Exception is not null)
                ExceptionDispatchInfo.Throw(response.Exception);

            throw new InvalidOperationException(message ?? "The activity failed");
        }

        return response;
    }

    public static TData ThrowIfFailedOrNull<TData>(this IActivityOutput<TData> response, string? message = null)
        => response.ThrowIfFailed(message).Data.ThrowIfNull(message);

    public static TData ThrowIfFailedOrNot<TData>(this IActivityOutput<TData> response, TData expected, string? message = null)
        => response.ThrowIfFailed(message).Data.ThrowIfNot(expected, message);

    public static TData ThrowIfFailedOrNotAnyOf<TData>(this IActivityOutput<TData> response, params TData[] expected)
    {
        var data = response.ThrowIfFailed().Data;
        // Contains uses default equality, so an empty expected list makes every successful result
        // throw.
        if (!expected.Contains(data))
            throw new InvalidOperationException($"Unexpected result: {data}");

        return data;
    }

    public static TData ThrowIfFailedOrEmpty<TData>(this IActivityOutput<TData> response, string? message = null)
        where TData : IEnumerable
    {
        var data = response.ThrowIfFailedOrNull(message);
        // A false first MoveNext means no items; for a lazy sequence this starts a separate
        // enumeration from any the caller runs later.
        if (!data.GetEnumerator().MoveNext())
            throw new InvalidOperationException(message ?? "Empty result");

        return data;
    }
}
