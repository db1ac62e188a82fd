/*
 * Plain classes that Newtonsoft.Json fills from a FHIR-style patient search response: an optional
 * total and a list of entries, each holding a resource with id, active flag, names, telecom
 * contacts, addresses and a managing organization.
 */
using System.Collections.Generic;

namespace RUCS2017DatasourceOpenDental
{
    public class OpenDentalPatientEntryResourceName
    {
        public string text { get; set; } = "";
    }

    public class OpenDentalPatientEntryResourceTelecom
    {
        public string system { get; set; } = "";
        public string value { get; set; } = "";
    }

    public class OpenDentalPatientEntryResourceAddress
    {
        /// <summary>
        /// Has no initializer, so it stays null when the JSON has no lines; the reader substitutes
        /// an empty list before joining.
        /// </summary>
        public List<string> line { get; set; }

        public string city { get; set; } = "";

        public string country { get; set; }  = "";
    }

    public class OpenDentalPatientEntryResourceManagingOrganization
    {
        public string display { get; set; } = "";
    }

    public class OpenDentalPatientEntryResource
    {
        public bool active { get; set; }
        public int id { get; set; }

        public List<OpenDentalPatientEntryResourceName> name { get; set; }

        public List<OpenDentalPatientEntryResourceTelecom> telecom { get; set; }

        public List<OpenDentalPatientEntryResourceAddress> address { get; set; }

        public OpenDentalPatientEntryResourceManagingOrganization managingOrganization { get; set; }
    }

    public class OpenDentalPatientEntry
    {
        public OpenDentalPatientEntryResource resource { get; set; }

        public string fullUrl { get; set; } = "";

    }

    public class OpenDentalPatientResponse
    {
        /// <summary>
        /// Nullable, so a response without a total yields null, which GetTotal passes on unchanged.
        /// </summary>
        public int? total { get; set; }
        public List<OpenDentalPatientEntry> entry { get; set; }
    }

}
