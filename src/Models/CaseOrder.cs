/*
 * Carries the data sent for one case order: the case's identity, project name, design GUID, hashes
 * of scan and DICOM data, and a product mode name with its key-value data.
 */
using System;
using System.Collections.Generic;

namespace Welnodor.WebPortalClient.Models
{
    public class CaseOrder
    {
        public CaseInfo CaseInfo { get; set; }
        public string ProjectName { get; set; }

        public Guid DesignGuid { get; set; }

        public string ScanFilesHash { get; set; }
        public string DicomDataHash { get; set; }
        public string ProductModeName { get; set; }
        public IDictionary<string, string> ProductModeData { get; set; }
    }
}
