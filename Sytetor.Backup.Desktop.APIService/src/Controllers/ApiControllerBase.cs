/*
 * Abstract base for API controllers that runs a caller-supplied delegate inside try/catch and
 * turns the outcome into an ApiResponse envelope or an ObjectResult. When the delegate succeeds,
 * most variants answer 200 OK with "Ok." and IsSuccessful true. On any exception they run the
 * optional onErrorAction, log through Logger, and return the exception message with an HTTP status
 * taken from the exception. The overloads differ in the delegate shape they accept: synchronous,
 * task, task with result, bool, IServiceResponse, ObjectResult-typed, or another action's result.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using Sytetor.Backup.Desktop.APIService.Extensions;
using Sytetor.Backup.Desktop.APIService.Models.Common;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;
using Sytetor.Backup.Desktop.Interoperability.Extensions;

using System.Net;
using System.Net.Http;

namespace Sytetor.Backup.Desktop.APIService.Controllers;

/// <summary>
/// Derived controllers inherit this template, so a class named BackupController is routed under
/// api/Backup.
/// </summary>
[Route("api/[controller]")]
[ApiController]
public abstract class ApiControllerBase : ControllerBase
{
    /// <summary>
    /// Log operations.
    /// </summary>
    public ILogger Logger { get; private set; }

    /// <summary>
    /// Logger is assigned only here because its setter is private; every catch block below writes
    /// through it.
    /// </summary>
    protected ApiControllerBase(ILogger logger)
    {
        Logger = logger;
    }

    /// <summary>
    /// Synchronous variant: the handler's return value becomes Data, and onErrorResult becomes Data
    /// when the handler throws.
    /// </summary>
    protected ActionResult<ApiResponse<TResult>> TryApiResponse<TResult>(Func<TResult> handler, TResult onErrorResult = default, Action onErrorAction = null)
    {
        try
        {
            TResult result = handler.Invoke();
            return Ok(new ApiResponse<TResult>() { Data = result, Message = "Ok.", IsSuccessful = true });
        }
        catch (Exception ex)
        {
            // The error action runs before logging, so if it throws, that exception escapes and no
            // error response is built.
            onErrorAction?.Invoke();
            Logger.LogComponentError(ex, null, "Unknown exception!");
            // Only HttpRequestException carries a StatusCode; for any other exception, or a null
            // code, the nullable is empty and GetValueOrDefault gives 500. For example, an
            // HttpRequestException with NotFound yields 404, and an InvalidOperationException
            // yields 500.
            return StatusCode(
                (int)((ex as HttpRequestException)?.StatusCode).GetValueOrDefault(HttpStatusCode.InternalServerError),
                new ApiResponse<TResult>() { Data = onErrorResult, Message = ex?.Message ?? "Failed!", IsSuccessful = false });
        }
    }

    /// <summary>
    /// For handlers with no result, the envelope carries only Message and IsSuccessful.
    /// </summary>
    protected async Task<ActionResult<ApiResponse>> TryApiResponseAsync(Func<Task> handler, Action onErrorAction = null)
    {
        try
        {
            await handler.Invoke();
            return Ok(new ApiResponse() { Message = "Ok.", IsSuccessful = true });
        }
        catch (Exception ex)
        {
            onErrorAction?.Invoke();
            Logger.LogComponentError(ex, null, "Unknown exception!");
            return StatusCode(
                (int)((ex as HttpRequestException)?.StatusCode).GetValueOrDefault(HttpStatusCode.InternalServerError),
                new ApiResponse() { Message = ex?.Message ?? "Failed!", IsSuccessful = false });
        }
    }

    protected async Task<ActionResult<ApiResponse<TResult>>> TryApiResponseAsync<TResult>(Func<Task<TResult>> handler, TResult onErrorResult = default, Action onErrorAction = null)
    {
        try
        {
            var result = await handler.Invoke();
            return Ok(new ApiResponse<TResult>() { Data = result, Message = "Ok.", IsSuccessful = true });
        }
        catch (Exception ex)
        {
            onErrorAction?.Invoke();
            Logger.LogComponentError(ex, null, "Unknown exception!");
            return StatusCode(
                (int)((ex as HttpRequestException)?.StatusCode).GetValueOrDefault(HttpStatusCode.InternalServerError),
                new ApiResponse<TResult>() { Data = onErrorResult, Message = ex?.Message ?? "Failed!", IsSuccessful = false });
        }
    }

    /// <summary>
    /// A false result still returns 200 OK, but with IsSuccessful false and "Failed!". On an
    /// exception, IsSuccessful takes onErrorResult, which defaults to false.
    /// </summary>
    protected async Task<ActionResult<ApiResponse>> TryApiResponseAsync(Func<Task<bool>> handler, bool onErrorResult = default, Action onErrorAction = null)
    {
        try
        {
            var result = await handler.Invoke();
            return Ok(new ApiResponse() { Message = result ? "Ok." : "Failed!", IsSuccessful = result });
        }
        catch (Exception ex)
        {
            onErrorAction?.Invoke();
            Logger.LogComponentError(ex, null, "Unknown exception!");
            return StatusCode(
                (int)((ex as HttpRequestException)?.StatusCode).GetValueOrDefault(HttpStatusCode.InternalServerError),
                new ApiResponse() { Message = ex?.Message ?? "Failed!", IsSuccessful = onErrorResult });
        }
    }

    protected async Task<ActionResult<ApiResponse<TServiceResponse>>> TryApiResponseAsync<TServiceResponse>(Func<Task<IServiceResponse<TServiceResponse>>> handler, TServiceResponse onErrorResult = default, Action onErrorAction = null)
    {
        try
        {
            var result = await handler.Invoke();
            // The ToApiResponse extension maps the service response, given this controller, so
            // this method adds only the exception path.
            return result.ToApiResponse(this);
        }
        catch (Exception ex)
        {
            onErrorAction?.Invoke();
            Logger.LogComponentError(ex, null, "Unknown exception!");
            return StatusCode(
                (int)((ex as HttpRequestException)?.StatusCode).GetValueOrDefault(HttpStatusCode.InternalServerError),
                new ApiResponse<TServiceResponse>() { Data = onErrorResult, Message = ex?.Message ?? "Failed!", IsSuccessful = false });
        }
    }

    protected async Task<ActionResult<TApiResponse>> TryApiResponseCustomAsync<TApiResponse>(Func<Task<TApiResponse>> handler, TApiResponse onErrorResult = default, Action onErrorAction = null)
    {
        try
        {
            var result = await handler.Invoke();
            // An ObjectResult from the handler, such as one built with StatusCode, is returned
            // unchanged with its own status; any other value is wrapped in Ok.
            return result as ObjectResult ?? Ok(result);
        }
        catch (Exception ex)
        {
            onErrorAction?.Invoke();
            Logger.LogComponentError(ex, null, "Unknown exception!");
            return StatusCode(
                (int)((ex as HttpRequestException)?.StatusCode).GetValueOrDefault(HttpStatusCode.InternalServerError),
                new ApiResponse<TApiResponse>() { Data = onErrorResult, Message = ex?.Message ?? "Failed!", IsSuccessful = false });
        }
    }

    /// <summary>
    /// TApiResponse must derive from ObjectResult, so a non-null handler result is returned as it
    /// is.
    /// </summary>
    protected async Task<TApiResponse> TryApiResponseStandardAsync<TApiResponse>(Func<Task<TApiResponse>> handler, TApiResponse onErrorResult = default, Action onErrorAction = null)
    where TApiResponse : ObjectResult
    {
        try
        {
            var result = await handler.Invoke();
            return (TApiResponse)(object)((ObjectResult)result ?? Ok(result));
        }
        catch (Exception ex)
        {
            onErrorAction?.Invoke();
            Logger.LogComponentError(ex, null, "Unknown exception!");
            var errorResult = StatusCode(
                (int)((ex as HttpRequestException)?.StatusCode).GetValueOrDefault(HttpStatusCode.InternalServerError),
                new ApiResponse<TApiResponse>() { Data = onErrorResult, Message = ex?.Message ?? "Failed!", IsSuccessful = false });
            // StatusCode produces a plain ObjectResult, so this cast succeeds only when
            // TApiResponse is ObjectResult itself.
            if (errorResult is TApiResponse typedErrorResult)
                return typedErrorResult;
            // For a subclass, a new instance is built through a public constructor that takes one
            // object, the error envelope, and that constructor must exist. Its status is then
            // overwritten, so an OkObjectResult subtype can carry 500.
            var customErrorResult = (TApiResponse)Activator.CreateInstance(typeof(TApiResponse), errorResult.Value);
            customErrorResult.StatusCode = errorResult.StatusCode;
            return customErrorResult;
        }
    }

    /// <summary>
    /// Wraps a call to another action that already returns this envelope type; its result, success
    /// or failure, passes through unchanged, and only a thrown exception produces a new envelope
    /// here.
    /// </summary>
    protected async Task<ActionResult<ApiResponse<TApiResponse>>> TryApiResponseAsync<TApiResponse>(Func<Task<ActionResult<ApiResponse<TApiResponse>>>> otherApi, TApiResponse onErrorResult = default, Action onErrorAction = null)
    {
        try
        {
            return await otherApi.Invoke();
        }
        catch (Exception ex)
        {
            onErrorAction?.Invoke();
            Logger.LogComponentError(ex, null, "Unknown exception!");
            return StatusCode(
                (int)((ex as HttpRequestException)?.StatusCode).GetValueOrDefault(HttpStatusCode.InternalServerError),
                new ApiResponse<TApiResponse>() { Data = onErrorResult, Message = ex?.Message ?? "Failed!", IsSuccessful = false });
        }
    }
}
