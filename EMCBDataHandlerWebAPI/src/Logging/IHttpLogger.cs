/*
 * Logging sink for an exception from later stages and for a finished request's context.
 */
using Microsoft.Owin;
using System;
using System.Threading.Tasks;

namespace EMCBDataHandler.Web.API.Logging
{
    public interface IHttpLogger
    {
        Task LogAsync(Exception ex);
        Task LogAsync(IOwinContext context);
    }
}
