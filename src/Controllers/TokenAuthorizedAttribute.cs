/*
 * An MVC authorization filter for controllers or actions that admits a request only when its
 * posted form field "token" passes AuthorizationHelper.ValidateAuthToken.
 */
using System;
using System.Security.Principal;
using System.Web.Mvc;

namespace Belvidex.Applications.Brileren.Api.Controllers
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class TokenAuthorizedAttribute : AuthorizeAttribute
    {
        public override void OnAuthorization(AuthorizationContext filterContext)
        {
            var request = filterContext.HttpContext.Request;
            var token = request.Form["token"];

            AuthorizationHelper.ApiId apiId;
            // A valid token leaves the method without further action, so the request continues.
            // Any other result throws UnauthorizedAccessException rather than setting a result on
            // filterContext.
            if (AuthorizationHelper.ValidateAuthToken(token, out apiId))
            {
            } else
            {
                throw new UnauthorizedAccessException();
            }
        }
    }
}
