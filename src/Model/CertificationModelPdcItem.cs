/*
 * Serializable row giving one PDC category's limit and earned totals, all kept as strings.
 */
using System;

namespace Belvidex.Applications.Brileren.Api.Model
{
    [Serializable]
    public class CertificationModelPdcItem
    {
        public String type { get; set; }
        public String maximumAllowed { get; set; }
        public String pdcsEarned { get; set; }
        public String eligiblePdcsEarned { get; set; }
    }
}
