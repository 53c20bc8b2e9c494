/*
 * Sets up Web API routing and the key-based authorization used by the application's services. At
 * startup, Register adds a versioned convention route and attribute routes, then installs
 * NamespaceHttpControllerSelector, which finds controllers by the last segment of their namespace
 * plus their short name. Security reads the caller's security key from a SOAP header when a WCF
 * operation context exists, and otherwise from an HTTP header, then resolves it to a configured
 * service. API services must also be allowed the request path. Resolved services are cached per
 * key in static concurrent dictionaries, so the configuration query for a key runs only until that
 * key first matches.
 */
using Belvidex.Adapters.Platform.Core;
using Belvidex.Adapters.Platform.Core.CacheReader;
using Belvidex.Components.Crm.BusinessObjects;
using Belvidex.Components.Crm.BusinessObjects.Administration;
using Belvidex.Components.Crm.BusinessObjects.Logging;
using Belvidex.Components.Crm.Integration;
using Belvidex.Components.Brileren.BusinessObjects;
using Belvidex.Components.Brileren.BusinessObjects.Administration;
using Belvidex.Components.Brileren.BusinessObjects.Integration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;

namespace Belvidex.Applications.Brileren.Api
{
    /// <summary>
    /// Indexes controllers by namespace tail and name so that same-named controllers in different
    /// namespaces can coexist; routing only reaches those whose namespace ends in Controllers.
    /// </summary>
    public class NamespaceHttpControllerSelector : System.Web.Http.Dispatcher.IHttpControllerSelector
    {
        private readonly System.Web.Http.HttpConfiguration _configuration;
        /// <summary>
        /// Built once, on first use, by InitializeControllerDictionary; Lazy's default thread-safe
        /// mode keeps concurrent first requests from building it twice.
        /// </summary>
        private readonly Lazy<Dictionary<string, System.Web.Http.Controllers.HttpControllerDescriptor>> _controllers;

        public NamespaceHttpControllerSelector(System.Web.Http.HttpConfiguration config)
        {
            _configuration = config;
            _controllers =
                new Lazy<Dictionary<string, System.Web.Http.Controllers.HttpControllerDescriptor>>(InitializeControllerDictionary);
        }

        /// <summary>
        /// Throws HttpResponseException with 404 when there is no route data, no controller name,
        /// or no type registered under the Controllers segment.
        /// </summary>
        public System.Web.Http.Controllers.HttpControllerDescriptor SelectController(System.Net.Http.HttpRequestMessage request)
        {
            var routeData = request.GetRouteData();

            if (routeData == null)
                throw new System.Web.Http.HttpResponseException(System.Net.HttpStatusCode.NotFound);

            // get the controller
            var controllerName = GetControllerName(routeData);

            if (controllerName == null)
                throw new System.Web.Http.HttpResponseException(System.Net.HttpStatusCode.NotFound);


            // A request for exam finds a type such as X.Api.Controllers.ExamController, stored as
            // Controllers.Exam; case is ignored because the dictionary uses OrdinalIgnoreCase.
            if (_controllers.Value.TryGetValue(string.Format("Controllers.{0}", controllerName), out System.Web.Http.Controllers.HttpControllerDescriptor descriptor))
                return descriptor;

            throw new System.Web.Http.HttpResponseException(System.Net.HttpStatusCode.NotFound);
        }

        public IDictionary<string, System.Web.Http.Controllers.HttpControllerDescriptor> GetControllerMapping()
        {
            // Exposes only the Controllers-segment entries with that prefix stripped, so
            // Controllers.Exam becomes Exam, which matches what SelectController can reach.
            return _controllers.Value.Where(p => p.Key.StartsWith("Controllers.")).ToDictionary(p => p.Key.Substring("Controllers.".Length), p => p.Value, StringComparer.OrdinalIgnoreCase);
        }

        private Dictionary<string, System.Web.Http.Controllers.HttpControllerDescriptor> InitializeControllerDictionary()
        {
            var dictionary = new Dictionary<string, System.Web.Http.Controllers.HttpControllerDescriptor>(StringComparer.OrdinalIgnoreCase);

            // get the assemblies resolver
            var resolver = _configuration.Services.GetAssembliesResolver();

            // get a set of controller types
            var controllersResolver = _configuration.Services.GetHttpControllerTypeResolver();
            var controllerTypes = controllersResolver.GetControllerTypes(resolver);

            // iterate over all controllers in the list and add them to the dictionary if they not set already
            foreach (var t in controllerTypes)
            {
                var segments = t.Namespace.Split(Type.Delimiter);
                // Cuts the Controller suffix by length, so ExamController (14 characters) minus 10
                // gives Exam; the type name must end with that suffix.
                var controllerName = t.Name.Remove(t.Name.Length - System.Web.Http.Dispatcher.DefaultHttpControllerSelector.ControllerSuffix.Length);

                // Only the last namespace segment counts, so A.Controllers and B.Controllers both
                // produce keys starting with Controllers. and can collide.
                var key = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.{1}", segments[segments.Length - 1],
                    controllerName);

                // On a collision the first type seen stays, unless the later type's namespace
                // contains the segment checked here, in which case it overwrites the entry; among
                // several such types the last one enumerated wins.
                if (!dictionary.Keys.Contains(key) || segments.Contains("Brileren"))
                {
                    dictionary[key] = new System.Web.Http.Controllers.HttpControllerDescriptor(_configuration, t.Name, t);
                }
            }

            return dictionary;
        }

        private T GetRouteVariable<T>(System.Web.Http.Routing.IHttpRouteData routeData, string name)
        {
            if (routeData.Values.TryGetValue(name, out object result))
                return (T)result;
            return default(T);
        }

        /// <summary>
        /// Uses the first route value instead of the controller key, so it relies on the controller
        /// value being enumerated first. Route data that is not a RouteValueDictionary yields an
        /// empty string, which then fails the lookup with 404.
        /// </summary>
        private string GetControllerName(System.Web.Http.Routing.IHttpRouteData routeData)
        {
            var value = string.Empty;
            if (routeData.Values is System.Web.Routing.RouteValueDictionary dictionary)
            {
                if (dictionary.Values != null)
                {
                    value = dictionary.Values.FirstOrDefault().ToString();
                }
            }

            return value;
        }
    }

    public static class WebApiConfig
    {
        public static void Register(System.Web.Http.HttpConfiguration config)
        {
            // With id optional, api/v1.0/Exam/5 gives controller Exam and id 5, and api/v1.0/Exam
            // matches without an id.
            config.Routes.MapHttpRoute(
                "Brileren", 
                "api/v1.0/{controller}/{id}", 
                new { id = System.Web.Http.RouteParameter.Optional });

            config.MapHttpAttributeRoutes();

            // Replace IHttpControllerSelector with your custom implementation
            GlobalConfiguration.Configuration.Services.Replace(typeof(System.Web.Http.Dispatcher.IHttpControllerSelector),
                new NamespaceHttpControllerSelector(config));
        }
    }

    public class Global : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            // Web API is configured first so that routes and the custom selector exist before
            // requests arrive. Configure hands Register the same object as
            // GlobalConfiguration.Configuration, where the selector is replaced.
            GlobalConfiguration.Configure(WebApiConfig.Register);
            AreaRegistration.RegisterAllAreas();

            DynamicEntityCacheSpecification.PreCache();

            // A new JsonSerializerSettings replaces the formatter's settings wholesale, leaving
            // Json.NET defaults in effect.
            JsonSerializerSettings settings = new JsonSerializerSettings();
            GlobalConfiguration.Configuration.Formatters.JsonFormatter.SerializerSettings = settings;
        }

        protected void Session_Start(object sender, EventArgs e)
        {

        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {

        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        protected void Application_Error(object sender, EventArgs e)
        {

        }

        protected void Session_End(object sender, EventArgs e)
        {

        }

        protected void Application_End(object sender, EventArgs e)
        {

        }
    }

    public class Security
    {
        /// <summary>
        /// Maps a key to its configuration record id and its loaded ApiService; this class only
        /// adds entries, so a cached key keeps resolving until the process restarts.
        /// </summary>
        private static System.Collections.Concurrent.ConcurrentDictionary<string, Tuple<Guid, ApiService>> apiServices =
          new System.Collections.Concurrent.ConcurrentDictionary<string, Tuple<Guid, ApiService>>();
        public static System.Collections.Concurrent.ConcurrentDictionary<string, Tuple<Guid, ApiService>> ApiServices
        {
            get => apiServices;
        }
        /// <summary>
        /// The integration-service counterpart of apiServices, with its own key space and its own
        /// lock.
        /// </summary>
        private static System.Collections.Concurrent.ConcurrentDictionary<string, Tuple<Guid, BrilerenPrometricTestingVendorIntegrationService>>
            integrationServices =
            new System.Collections.Concurrent.ConcurrentDictionary<string, Tuple<Guid, BrilerenPrometricTestingVendorIntegrationService>>();
        public static System.Collections.Concurrent.ConcurrentDictionary<string, Tuple<Guid, BrilerenPrometricTestingVendorIntegrationService>> IntegrationServices
        {
            get => integrationServices;
        }

        #region Web API Validate Security Key
        /// <summary>
        /// Returns the ApiService that owns the caller's key when the request path is allowed for
        /// it, and otherwise throws UnauthorizedAccessException with message. The root path is
        /// refused even for a service granted *.
        /// </summary>
        public static ApiService ValidateSecurityKey(string message = "The supplied securityKey is invalid")
        {
            var securityKey = string.Empty;
            var path = "/";

            // A WCF operation context wins: the key comes from a SOAP header and the path from the
            // host's virtual path. Otherwise the HTTP header and request path are used; under ASMX
            // or Web API there is no operation context, so the second branch applies.
            if (System.ServiceModel.OperationContext.Current != null && System.ServiceModel.OperationContext.Current.IncomingMessageHeaders != null
                && System.ServiceModel.OperationContext.Current.Host.Extensions != null)
            {
                path = System.Web.VirtualPathUtility.ToAbsolute(System.ServiceModel.OperationContext.Current.Host.Extensions
                    .Find<System.ServiceModel.Activation.VirtualPathExtension>().VirtualPath);
                securityKey = System.ServiceModel.OperationContext.Current.IncomingMessageHeaders.GetHeader<string>("BelvidexSecurityKey",
                    "http://vendor.example");
            }
            else if (HttpContext.Current.Request != null && HttpContext.Current.Request.Headers != null
                && !string.IsNullOrEmpty(HttpContext.Current.Request.Headers["BelvidexSecurityKey"]))
            {
                securityKey = HttpContext.Current.Request.Headers["BelvidexSecurityKey"];
                path = System.Web.HttpContext.Current.Request.Path;
            }

            // With no key supplied, the empty string is looked up and path remains /, so even a
            // successful lookup is refused at the root check.
            var apiService = RetrieveApiService(securityKey, message);
            if (apiService != null)
            {
                if (path == "/")
                {
                    throw new UnauthorizedAccessException("Root access is denied.");
                }

                if (apiService.AccessPaths.Contains("*"))
                    return apiService;

                if (HasAccess(apiService.AccessPaths, path))
                    return apiService;
            }


            throw new UnauthorizedAccessException(message);
        }

        /// <summary>
        /// Reads the key from the same sources as ValidateSecurityKey but does no path check: any
        /// integration service whose key matches is returned.
        /// </summary>
        public static BrilerenPrometricTestingVendorIntegrationService ValidateIntegrationSecurityKey(string message)
        {
            var securityKey = string.Empty;

            if (System.ServiceModel.OperationContext.Current != null && System.ServiceModel.OperationContext.Current.IncomingMessageHeaders != null
                && System.ServiceModel.OperationContext.Current.Host.Extensions != null)
            {
                securityKey = System.ServiceModel.OperationContext.Current.IncomingMessageHeaders.GetHeader<string>("BelvidexSecurityKey",
                    "http://vendor.example");
            }
            else if (HttpContext.Current.Request != null && HttpContext.Current.Request.Headers != null
                && !string.IsNullOrEmpty(HttpContext.Current.Request.Headers["BelvidexSecurityKey"]))
            {
                securityKey = HttpContext.Current.Request.Headers["BelvidexSecurityKey"];
            }

            var integrationService = RetrieveIntegrationService(securityKey, message);
            if (integrationService != null)
            {
                return integrationService;
            }


            throw new UnauthorizedAccessException(message);
        }
        #endregion

        /// <summary>
        /// Succeeds when path, or one of its parent prefixes, is listed; the comparison is
        /// case-sensitive. Example: with /api/v1.0/ listed, /api/v1.0/Exam/5 becomes
        /// /api/v1.0/Exam/, then /api/v1.0/, which matches.
        /// </summary>
        protected static bool HasAccess(string[] accessPaths, string path)
        {
            while (!accessPaths.Contains(path))
            {
                // The loop condition is tested before this, so listing / grants every path that
                // starts with a slash.
                if (path == "/" || path == "")
                {
                    return false;
                }
                else if (path.IndexOf("/") == path.LastIndexOf("/"))
                {
                    // With a single slash left, /api becomes /; a path with no slash becomes
                    // empty, and the walk ends with false.
                    path = path.Substring(0, path.LastIndexOf("/") + 1);
                }
                else if (path[path.Length - 1] == '/')
                {
                    // A trailing slash is dropped first, so /a/b/ steps back to /a/ rather than
                    // staying put.
                    path = path.Substring(0, path.Length - 1);
                    path = path.Substring(0, path.LastIndexOf("/") + 1);
                }
                else
                {
                    path = path.Substring(0, path.LastIndexOf("/") + 1);
                }
            }
            return true;
        }

        #region Security Token
        /// <summary>
        /// Checks the cache first. On a miss, queries the service configurations of the current
        /// settings record with statuscode 1 and caches the first one that loads as an ApiService
        /// with an exactly equal key. Throws UnauthorizedAccessException with message if none
        /// matches.
        /// </summary>
        protected static ApiService RetrieveApiService(string securityKey, string message)
        {
            if (!apiServices.ContainsKey(securityKey))
            {
                // The repeat check inside the lock stops concurrent misses for one key from each
                // running the query. Keys that match nothing are not cached, so each request
                // carrying one reruns the query.
                lock (apiServices)
                {
                    if (!apiServices.ContainsKey(securityKey))
                    {
                        var services = new QueryWrapper("belvidex_serviceconfiguration", DataRequestExecutionOption.Default);
                        services.AppendFilter("belvidex_integrationsettingsid", DefaultSettingsBusinessObject.Current.Id);
                        services.AppendFilter("statuscode", 1);

                        foreach (var x in services.Execute<ServiceConfigurationBusinessObject>())
                        {
                            // Configurations that load as another service type become null through
                            // as and are skipped.
                            var service = DefaultSettingsBusinessObject.Current.LoadService(x.Id) as ApiService;
                            if (service != null && service.SecurityKey == securityKey)
                            {
                                apiServices.TryAdd(securityKey, new Tuple<Guid, ApiService>(x.Id, service));
                                break;
                            }
                        }
                    }
                }
            }

            if (!apiServices.ContainsKey(securityKey))
            {
                throw new UnauthorizedAccessException(message);
            }

            return apiServices[securityKey].Item2;
        }

        /// <summary>
        /// Performs the same lookup and caching as RetrieveApiService, with its own dictionary and
        /// lock, keeping only services that load as the integration service type.
        /// </summary>
        protected static BrilerenPrometricTestingVendorIntegrationService RetrieveIntegrationService(string securityKey, string message)
        {
            if (!integrationServices.ContainsKey(securityKey))
            {
                lock (integrationServices)
                {
                    if (!integrationServices.ContainsKey(securityKey))
                    {
                        var services = new QueryWrapper("belvidex_serviceconfiguration", DataRequestExecutionOption.Default);
                        services.AppendFilter("belvidex_integrationsettingsid",
                            DefaultSettingsBusinessObject.Current.Id);
                        services.AppendFilter("statuscode",
                            1);

                        foreach (var x in services.Execute<ServiceConfigurationBusinessObject>())
                        {
                            var service = DefaultSettingsBusinessObject.Current.LoadService(x.Id) as BrilerenPrometricTestingVendorIntegrationService;
                            if (service != null && service.SecurityKey == securityKey)
                            {
                                integrationServices.TryAdd(securityKey, new Tuple<Guid, BrilerenPrometricTestingVendorIntegrationService>(x.Id, service));
                                break;
                            }
                        }
                    }
                }
            }

            if (!integrationServices.ContainsKey(securityKey))
            {
                throw new UnauthorizedAccessException(message);
            }

            return integrationServices[securityKey].Item2;
        }
        #endregion
    }
}
