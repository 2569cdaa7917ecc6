/*
 * Turns typed MVC results, or any plain object, into a plain ActionResult by going through the
 * framework's IConvertToActionResult conversion, so callers can return one non-generic result
 * type.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Sytetor.Backup.Desktop.APIService.Models.Common;
using Sytetor.Backup.Desktop.Interoperability.Base.Encapsulation.Service;

namespace Sytetor.Backup.Desktop.APIService.Extensions
{
    public static class ResponseExtensions
    {
        public static ActionResult ToPlainActionResult<TValue>(this ActionResult<TValue> actionResult)
        {
            // Convert returns the wrapped Result when one was set, or else an ObjectResult around
            // Value; the as cast gives null when the outcome is not an ActionResult.
            return ((IConvertToActionResult) actionResult).Convert() as ActionResult;
        }

        public static ActionResult ProjectAsPlainActionResult<TObject>(this TObject obj)
        {
            var actionResult = new ActionResult<TObject>(obj);
            // Because obj was passed as the value, Convert builds an ObjectResult carrying obj.
            return ((IConvertToActionResult) actionResult).Convert() as ActionResult;
        }


    }
}
