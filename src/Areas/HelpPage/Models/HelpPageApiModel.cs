using System.Collections.Generic;
using System.Web.Http.Description;

namespace Belvidex.Applications.Brileren.Api.Areas.HelpPage.Models
{
    /// <summary>
    /// The model of the help page for one API call.
    /// </summary>
    public class HelpPageApiModel
    {
        public HelpPageApiModel()
        {
            // The dictionary starts empty and is only assigned here, so callers can add samples
            // without null checks.
            SampleResponses = new Dictionary<string, object>();
        }

        /// <summary>
        /// The API call.
        /// </summary>
        public ApiDescription ApiDescription { get; set; }

        /// <summary>
        /// The configured samples, by media type, of the media types that the call's response can be written in.
        /// </summary>
        public IDictionary<string, object> SampleResponses { get; private set; }
    }
}
