/*
 * Settings read from JSON: two API keys and an optional patient endpoint URL.
 */
namespace RUCS2017DatasourceOpenDental
{
    public class OpenDentalDatasourceSettings
    {
        public string DeveloperApiKey { get; set; } = "";

        public string CustomApiKey { get; set; } = "";

        public string PatientUrl { get; set; } = "";
    }
}
