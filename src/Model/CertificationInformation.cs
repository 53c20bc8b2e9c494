/*
 * Serializable container that pairs one certification's details with its array of pdcs items.
 */
using System;

namespace Belvidex.Applications.Brileren.Api.Model
{
    [Serializable]
    public class CertificationInformation
    {
        public CertificationModelCertDetails certificationDetails { get; set; }

        public CertificationModelPdcItem[] pdcs { get; set; }
    }
}
