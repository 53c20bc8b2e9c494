/*
 * Issues and checks encrypted access tokens of the form id|expiry|context. GetAuthToken joins the
 * three values and encrypts them with the default settings. The request overload of
 * ValidateAuthToken finds the token in form data, then the query string, then the headers, and
 * passes it to the string overload. That overload decrypts and parses the token, limits service
 * tokens to registered service ids, and rejects expired ones. Every failure returns false with a
 * Guid.Empty id.
 */
using Belvidex.Components.Crm.Integration;
using Belvidex.Components.Brileren.BusinessObjects.Administration;
using Belvidex.Components.Brileren.BusinessObjects.Customer;
using Belvidex.Components.Brileren.Integration;
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Web;

namespace Belvidex.Applications.Brileren.Api.Controllers
{
	public class AuthorizationHelper
	{
        internal static string GetAuthToken(Guid id, DateTime expires, TokenContext context)
		{
			// The expiry is written with DateTime's default culture-dependent format and read back
			// by DateTime.TryParse, so issuing and validating must share a culture for the round
			// trip to parse.
			var token = id + "|" + expires + "|" + Enum.GetName(typeof (TokenContext), context);
			return DefaultSettingsBusinessObject.Current.Encrypt(token);
		}

		internal static bool ValidateAuthToken(string token, out ApiId id)
		{
			var context = TokenContext.User;
			try
			{
				// Surrounding double quotes are stripped first, so a token sent as "abc" with
				// quotes decrypts as abc.
				string tokenValues = token.TrimStart('"').TrimEnd('"');
				var decryptedString = DefaultSettingsBusinessObject.Current.Decrypt(tokenValues);
				var tokenProperties = decryptedString.Split('|');
				Guid tokenId;
				DateTime expirationDate;
				if (Guid.TryParse(tokenProperties[0], out tokenId) && DateTime.TryParse(tokenProperties[1], out expirationDate))
				{
					// Two-field tokens and unrecognised context names, matched case-insensitively,
					// both default to User.
					if (tokenProperties.Length >= 3)
					{
						if (!Enum.TryParse(tokenProperties[2], true, out context))
						{
							context = TokenContext.User;
						}
					}

					if (context == TokenContext.Service)
					{
                        // A service token is accepted only if its id equals Item1 of some
                        // registered ApiServices entry, and it must still pass the expiry check
                        // below.
                        if (!Security.ApiServices.Values.Any(x => x.Item1 == tokenId))
						{
							id = new ApiId(Guid.Empty, context);
							return false;
						}
					}				

					// Expiry is compared to local time and must lie strictly in the future.
					if (expirationDate > DateTime.Now)
					{
						id = new ApiId(tokenId, context);
						return true;
					}
				}
				id = new ApiId(Guid.Empty, context);
				return false;
			}
			catch
			{
				// Any exception, such as a null token, a decryption failure or fewer than two
				// fields, ends here as a rejection.
				id = new ApiId(Guid.Empty, context);
				return false;
			}
		}

		internal static bool ValidateAuthToken(HttpRequestMessage request, out ApiId id)
		{
			try
			{
                string token;
                var tokenFound = TryGetToken(request, out token);

				if (tokenFound)
                {
                    return ValidateAuthToken(token, out id);
				}
				id = new ApiId(Guid.Empty, TokenContext.User);
				return false;
			}
			catch
			{
				id = new ApiId(Guid.Empty, TokenContext.User);
				return false;
			}
	    }

        private static bool TryGetToken(HttpRequestMessage request, out string token)
        {
            //If this is a form post, check for the token.
            if (request != null && request.Content.IsFormData())
            {
                // Reading the form blocks on the async result. The first source holding a token
                // wins, so a form token hides any query or header token.
                var nvc = request.Content.ReadAsFormDataAsync().Result;
                var fToken = nvc["token"];

                if (!string.IsNullOrWhiteSpace(fToken))
                {
                    token = fToken;
                    return true;
                }
            }

            //If the token is still not found, check the query string.
            if (request != null && request.GetQueryNameValuePairs().Any(kvp => kvp.Key == "token"))
			{
                // A query key named exactly token counts as found even when its value is empty,
                // and that empty value then fails validation.
                token = request.GetQueryNameValuePairs().First(kvp => kvp.Key == "token").Value;
				return true;
			}

            //If the token is still not found, check the request headers.
            if (request != null && request.Headers.Any(h => string.Equals(h.Key, "token", StringComparison.OrdinalIgnoreCase)))
            {
                var kvp = request.Headers.First(h => string.Equals(h.Key, "token", StringComparison.OrdinalIgnoreCase));
                // Header names match case-insensitively, and only the first header value is used.
                token = kvp.Value != null && kvp.Value.Any() ? kvp.Value.First() : null;
                if (token != null)
                {
                    return true;
                }
            }

            token = null;
            return false;
        }

		public enum TokenContext
		{
			User,
			Service
		}

		public class ApiId
		{
			public ApiId(Guid id, TokenContext context)
			{
				Id = id;
				Context = context;
			}

			internal Guid Id { get; set; }
			internal TokenContext Context { get; set; }
		}
	}
}
