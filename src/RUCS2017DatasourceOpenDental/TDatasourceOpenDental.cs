/*
 * Reads patient contacts from a FHIR patient endpoint and turns them into rows of eight text
 * fields for the datasource base class. InitializeDatasource parses and checks the JSON settings,
 * then GetPatientResponse downloads the whole patient list in one GET and keeps it in
 * mPatientResponse. AddDatasourceRows walks that stored list with mPatientsIndex across calls,
 * adding one row per distinct phone number of each patient until the request size is reached or
 * the list ends. GetTotal reads the same stored response, so both need a successful initialization
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using CloudCTI.Datasource2;
using Newtonsoft.Json;

namespace RUCS2017DatasourceOpenDental
{
    public class TDatasourceOpenDental : TDatasourceBase
    {
        /// <summary>
        /// Set by InitializeDatasource; null until then.
        /// </summary>
        private OpenDentalDatasourceSettings mSettings = null;

        /// <summary>
        /// Used whenever the settings leave PatientUrl empty.
        /// </summary>
        private const string mPatientUrl = "https://api.opendental.com/fhir/v2/patient";

        private OpenDentalPatientResponse mPatientResponse = null;
        /// <summary>
        /// Position of the next entry and the end flag; they carry progress from one
        /// AddDatasourceRows call to the next.
        /// </summary>
        private int mPatientsIndex = 0;
        private bool mPatientsDone = false;

        /// <summary>
        /// Resumes at mPatientsIndex and returns true while entries remain; aIndex and aTotal are
        /// not read. All phones of a patient are added at once, so aList can pass aRequestSize:
        /// with a size of 10, 9 rows present and a patient with three phones, it ends with 12.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            while ((aList.Count < aRequestSize) && !mPatientsDone)
            {
                // Any exception while reading an entry, such as a missing resource, is logged and
                // that patient is skipped; the index still advances below.
                try
                {
                    var entry = mPatientResponse.entry[mPatientsIndex];
                    // Duplicate numbers collapse to one row, but the comparison is exact text, so
                    // the same number written in two formats gives two rows.
                    var uniquePatientPhones = new HashSet<string>();
                    if (entry.resource.telecom != null)
                    {
                        foreach (OpenDentalPatientEntryResourceTelecom t in entry.resource.telecom)
                        {
                            // Matches only the exact lowercase system value "phone" with a
                            // non-empty value.
                            if ((t.system == "phone") && (!String.IsNullOrEmpty(t.value)))
                            {
                                uniquePatientPhones.Add(t.value);
                            }
                        }
                    }
                    // Patients with no usable phone produce no rows.
                    if (uniquePatientPhones.Count > 0)
                    {
                        // Only the first name entry's text is used.
                        var name = ((entry.resource.name != null) && (entry.resource.name.Count > 0)) ? (entry.resource.name[0].text ?? "") : "";
                        var organization = (entry.resource.managingOrganization == null) ? "" : (entry.resource.managingOrganization.display ?? "");
                        var patientEmail = "";
                        // The first non-empty email wins; telecom is known to be non-null here
                        // because a phone was found in it.
                        foreach (OpenDentalPatientEntryResourceTelecom t in entry.resource.telecom)
                        {
                            if ((t.system == "email") && (!String.IsNullOrEmpty(t.value)))
                            {
                                patientEmail = t.value;
                                break;
                            }
                        }
                        // Lines of the first address are joined by spaces, so ["12 Main St", "Apt
                        // 4"] becomes "12 Main St Apt 4".
                        var patientAddress = ((entry.resource.address != null) && (entry.resource.address.Count > 0)) ? String.Join(" ", entry.resource.address[0].line ?? new List<string>()) : "";
                        var patientCity = ((entry.resource.address != null) && (entry.resource.address.Count > 0)) ? (entry.resource.address[0].city ?? "") : "";
                        var patientCountry = ((entry.resource.address != null) && (entry.resource.address.Count > 0)) ? (entry.resource.address[0].country ?? "") : "";
                        var patientId = entry.resource.id.ToString();
                        foreach (var phone in uniquePatientPhones)
                        {
                            if (!String.IsNullOrEmpty(phone))
                            {
                                // Value order must match the field order in
                                // CreateDatasourceFields: Id, Phone, Name, Organization, Email,
                                // Address, City, Country.
                                aList.Add(new string[] { patientId, phone, name, organization, patientEmail, patientAddress, patientCity, patientCountry });
                            }
                        }
                    }
                }
                catch
                {
                    FireLogEvent(TDatasourceLogLevelEnum.Debug, String.Format("OpenDental GetData() patient skipped at PatientIndex {0}", mPatientsIndex));
                }
                mPatientsIndex += 1;
                // Reaching the end of the entry list sets the flag, which ends the loop and makes
                // the method return false.
                if (!(mPatientsIndex < mPatientResponse.entry.Count))
                {
                    mPatientsDone = true;
                }
            }
            return !mPatientsDone;
        }

        /// <summary>
        /// Declares the eight fields in the order the row arrays use; adding or reordering one here
        /// needs the same change in AddDatasourceRows.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField() { Identifier = "Id", FieldLabel = "Id", FieldType = TDatasourceFieldTypeEnum.NUMBER, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.PHONE, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Name", FieldLabel = "Name", FieldType = TDatasourceFieldTypeEnum.TEXT, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Organization", FieldLabel = "Organization", FieldType = TDatasourceFieldTypeEnum.ORGANIZATION, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.EMAIL, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Address", FieldLabel = "Address", FieldType = TDatasourceFieldTypeEnum.ADDRESS, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "City", FieldLabel = "City", FieldType = TDatasourceFieldTypeEnum.CITY, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Country", FieldLabel = "Country", FieldType = TDatasourceFieldTypeEnum.COUNTRY, Disabled = false });
        }

        protected void GetPatientResponse()
        {
            // A non-empty PatientUrl in the settings replaces the built-in endpoint.
            var request = (HttpWebRequest)WebRequest.Create(String.IsNullOrEmpty(mSettings.PatientUrl) ? mPatientUrl : mSettings.PatientUrl);

            // The header value is a scheme word followed by the developer key, a slash and the
            // custom key.
            request.Headers[HttpRequestHeader.Authorization] = String.Format("ODFHIR {0}", mSettings.DeveloperApiKey + "/" + mSettings.CustomApiKey);
            request.Accept = "application/json";
            request.Method = "GET";
            // HttpWebRequest takes milliseconds, so this allows fifteen minutes for the full
            // patient list in a single response.
            request.Timeout = 900000;

            try
            {
                FireLogEvent(TDatasourceLogLevelEnum.Debug, String.Format("OpenDental GetPatientResponse() http query started. ({0})", DateTime.Now.ToLongTimeString()));
                using (var response = request.GetResponse())
                {
                    using (var sr = new StreamReader(response.GetResponseStream()))
                    {
                        FireLogEvent(TDatasourceLogLevelEnum.Debug, String.Format("OpenDental GetPatientResponse() http query finished. ({0})", DateTime.Now.ToLongTimeString()));
                        // The whole body is read into memory before deserializing.
                        var patientJson = sr.ReadToEnd();
                        mPatientResponse = JsonConvert.DeserializeObject<OpenDentalPatientResponse>(patientJson);
                        // A body that deserializes to null stops initialization.
                        if (mPatientResponse == null)
                        {
                            FireLogEvent(TDatasourceLogLevelEnum.Warning, String.Format("OpenDental GetPatientResponse() returned no correct data. Response={0}", patientJson));
                            throw new Exception("Invalid GetPatientResponse() result");
                        }
                        // A response with no entries is also treated as a failure.
                        if (mPatientResponse.entry.Count < 1)
                        {
                            FireLogEvent(TDatasourceLogLevelEnum.Warning, String.Format("OpenDental GetPatientResponse() returned no entries. Response={0}", patientJson));
                            throw new Exception("Empty GetPatientResponse() result");
                        }
                    }
                }
            }
            catch (WebException webex)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Debug, String.Format("OpenDental GetPatientResponse() http query failed. ({0})", DateTime.Now.ToLongTimeString()));
                // ProtocolError means the server answered with an error status; its body is read
                // and appended to the log line.
                if (webex.Status == WebExceptionStatus.ProtocolError)
                {
                    var extra = "";
                    var response = webex.Response as HttpWebResponse;
                    if (response != null)
                    {
                        using (var reader = new StreamReader(response.GetResponseStream()))
                        {
                            extra = " " + reader.ReadToEnd();
                        }
                    }
                    FireLogEvent(TDatasourceLogLevelEnum.Debug, String.Format("OpenDental GetPatientResponse() raised webexception [{0}:{1}]{2} ({3})", response.StatusCode, webex.Message, extra, DateTime.Now.ToLongTimeString()));
                    // A bare throw keeps the original stack trace for the caller.
                    throw;
                }
                else
                {
                    FireLogEvent(TDatasourceLogLevelEnum.Debug, String.Format("OpenDental GetPatientResponse() raised webexception: {0} ({1})", webex.Message, DateTime.Now.ToLongTimeString()));
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Also catches the two exceptions thrown inside the try above, so those are logged
                // a second time here before being rethrown.
                FireLogEvent(TDatasourceLogLevelEnum.Debug, String.Format("OpenDental GetPatientResponse() raised exception: {0} ({1})", ex.Message, DateTime.Now.ToLongTimeString()));
                throw;
            }
        }

        protected override int? GetTotal()
        {
            // Needs a successful InitializeDatasource, since mPatientResponse is null before it.
            return mPatientResponse.total;
        }

        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            // Base setup runs first; then settings are parsed and checked, and the patient list is
            // downloaded, with any failure thrown out of initialization.
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            mSettings = JsonConvert.DeserializeObject<OpenDentalDatasourceSettings>(aJsonDatasourceSettings);
            if (mSettings == null)
            {
                throw new Exception("Invalid OpenDental settings.");
            }
            if (String.IsNullOrEmpty(mSettings.DeveloperApiKey))
            {
                // The exception message is just the name of the missing key.
                throw new ArgumentException("DeveloperApiKey");
            }
            if (String.IsNullOrEmpty(mSettings.CustomApiKey))
            {
                throw new ArgumentException("CustomApiKey");
            }

            GetPatientResponse();
        }
    }
}
