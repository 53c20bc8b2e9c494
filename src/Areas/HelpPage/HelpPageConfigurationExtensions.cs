/*
 * Configures the help page on an HttpConfiguration and builds its model for one call.
 * SetSampleForMediaType writes samples into a single dictionary kept in the configuration's
 * Properties and keyed by media type. GetHelpPageApiModel then finds the call by its friendly id
 * and copies in the samples for the media types its response formatters support. Samples must
 * therefore be registered before a page is built, or that page shows none.
 * SetDocumentationProvider only swaps the provider in the configuration's services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Description;
using Belvidex.Applications.Brileren.Api.Areas.HelpPage.Models;

namespace Belvidex.Applications.Brileren.Api.Areas.HelpPage
{
    public static class HelpPageConfigurationExtensions
    {
        private const string SamplesKey = "HelpPage.SamplesForMediaType";

        /// <summary>
        /// Sets the documentation provider for the help page (replaces the configured <see cref="IDocumentationProvider"/> service).
        /// </summary>
        public static void SetDocumentationProvider(this HttpConfiguration config, IDocumentationProvider documentationProvider)
        {
            config.Services.Replace(typeof(IDocumentationProvider), documentationProvider);
        }

        /// <summary>
        /// Sets the sample shown for every response that can be written in <paramref name="mediaType"/>.
        /// </summary>
        public static void SetSampleForMediaType(this HttpConfiguration config, object sample, MediaTypeHeaderValue mediaType)
        {
            // Overwrites any earlier sample for the same media type; keys ignore case, so text/XML
            // and text/xml share one entry.
            GetSamples(config)[mediaType.MediaType] = sample;
        }

        /// <summary>
        /// Builds the model of the help page for the API call whose friendly id is <paramref name="apiId"/>, or null when there is none.
        /// </summary>
        public static HelpPageApiModel GetHelpPageApiModel(this HttpConfiguration config, string apiId)
        {
            // Ids are compared without regard to case, and if several descriptions share an id the
            // first one wins.
            ApiDescription apiDescription = config.Services.GetApiExplorer().ApiDescriptions
                .FirstOrDefault(api => String.Equals(api.GetFriendlyId(), apiId, StringComparison.OrdinalIgnoreCase));
            if (apiDescription == null)
            {
                return null;
            }

            HelpPageApiModel model = new HelpPageApiModel { ApiDescription = apiDescription };

            // The actual response type, when known, takes precedence over the method's declared
            // return type.
            Type responseType = apiDescription.ResponseDescription.ResponseType ?? apiDescription.ResponseDescription.DeclaredType;
            // No sample is attached when there is no body type, or when the action returns a raw
            // HttpResponseMessage or IHttpActionResult, because the body type is not known from
            // the signature.
            if (responseType != null && responseType != typeof(void)
                && !typeof(HttpResponseMessage).IsAssignableFrom(responseType)
                && !typeof(IHttpActionResult).IsAssignableFrom(responseType))
            {
                IDictionary<string, object> samples = GetSamples(config);
                foreach (var formatter in apiDescription.SupportedResponseFormatters)
                {
                    foreach (MediaTypeHeaderValue mediaType in formatter.SupportedMediaTypes)
                    {
                        object sample;
                        // When two formatters support the same media type, the first formatter's
                        // entry is kept and later ones are skipped, so Add never meets a duplicate
                        // key.
                        if (samples.TryGetValue(mediaType.MediaType, out sample) && !model.SampleResponses.ContainsKey(mediaType.MediaType))
                        {
                            model.SampleResponses.Add(mediaType.MediaType, sample);
                        }
                    }
                }
            }

            return model;
        }

        private static IDictionary<string, object> GetSamples(HttpConfiguration config)
        {
            // Creates the case-insensitive dictionary on first use; later calls get the same
            // instance back.
            return (IDictionary<string, object>)config.Properties.GetOrAdd(
                SamplesKey,
                key => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        }
    }
}
