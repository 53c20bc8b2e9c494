// Stand-in for the vendor's shared event model: what a searched event (a class) tells its callers.
using System;

namespace Belvidex.Applications.Crm.Shared.Events
{
    public class EventInformation
    {
        public Guid EventId { get; set; }
        public string Credits { get; set; }
        public string LocationFormattedAddress { get; set; }
    }
}
