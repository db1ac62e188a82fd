using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using OpenDentalFhir;
using Xunit;

namespace RUCS2017DatasourceOpenDental.Tests
{
    public class TDatasourceOpenDentalTests : IDisposable
    {
        /// <summary>
        /// A patient with one phone and nothing else; it appears in mPatients and again after a
        /// null patient in the skip test.
        /// </summary>
        private const string mPhoneOnly = "{'resourceType':'Patient','id':'9','telecom':[{'system':'phone','value':'555-0109'}]}";
        /// <summary>
        /// Four patients: 7 has phones 555-0101, 555-0102 and a repeat of 555-0101, plus two
        /// emails; 8 has only an email; 9 is mPhoneOnly; 10 has a phone and an address without
        /// lines.
        /// </summary>
        private const string mPatients = "[{'resourceType':'Patient','id':'7','name':[{'text':'Ann Lee'}],"
            + "'telecom':[{'system':'phone','value':'555-0101'},{'system':'email','value':'ann@example.com'},{'system':'phone','value':'555-0102'},"
            + "{'system':'phone','value':'555-0101'},{'system':'email','value':'lee@example.com'}],"
            + "'address':[{'line':['1 Main St','Apt 2'],'city':'Salem','country':'US'}],'managingOrganization':{'display':'Smile Dental'}},"
            + "{'resourceType':'Patient','id':'8','telecom':[{'system':'email','value':'np@example.com'}]}," + mPhoneOnly + ","
            + "{'resourceType':'Patient','id':'10','telecom':[{'system':'phone','value':'555-0110'}],'address':[{'city':'Salem','country':'US'}]}]";

        private readonly TDatasourceOpenDental mDatasource = new TDatasourceOpenDental();
        private readonly List<string> mLog = new List<string>();
        /// <summary>
        /// Null until Initialize runs, which the settings tests never call, so Dispose checks it.
        /// </summary>
        private TOpenDentalFhirServer mServer = null;

        public TDatasourceOpenDentalTests()
        {
            // Lines read as the level name, a space and the message, for example "Debug OpenDental
            // ...".
            mDatasource.LogEvent += (aLevel, aMessage) => mLog.Add(aLevel + " " + aMessage);
        }

        public void Dispose()
        {
            mServer?.Dispose();
        }

        private void Initialize(string aPatientsJson, string aCustomKey = "custom")
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var prefix = String.Format("http://127.0.0.1:{0}/fhir/v2/", ((IPEndPoint)listener.LocalEndpoint).Port);
            listener.Stop();
            mServer = new TOpenDentalFhirServer(prefix, aPatientsJson.Replace('\'', '"'), "dev", "custom");
            mDatasource.Initialize(String.Format("{{'DeveloperApiKey':'dev','CustomApiKey':'{0}','PatientUrl':'{1}patient'}}", aCustomKey, prefix), true);
        }

        // import

        [Fact]
        public void ImportGivesTheFieldsTheTotalAndOneRowPerDistinctPhone()
        {
            Initialize(mPatients);
            Assert.Equal(new[] { "Id NUMBER", "Phone PHONE", "Name TEXT", "Organization ORGANIZATION", "Email EMAIL", "Address ADDRESS", "City CITY", "Country COUNTRY" },
                mDatasource.Fields.Select(aField => aField.Identifier + " " + aField.FieldType));
            Assert.Equal(4, mDatasource.Total);
            var rows = new List<string[]>();
            // A request size of 100 exceeds the four rows, so one call returns them all and
            // answers false.
            Assert.False(mDatasource.GetData(100, rows));
            // Patient 8 has no phone and gives no row, the repeated 555-0101 gives one row, only
            // the first email is kept, address lines are joined with a space, and missing values
            // are empty strings.
            Assert.Equal(new[]
            {
                "7|555-0101|Ann Lee|Smile Dental|ann@example.com|1 Main St Apt 2|Salem|US",
                "7|555-0102|Ann Lee|Smile Dental|ann@example.com|1 Main St Apt 2|Salem|US",
                "9|555-0109||||||",
                "10|555-0110|||||Salem|US"
            }, rows.Select(aRow => String.Join("|", aRow)));
        }

        [Fact]
        public void GetDataGivesBatchesAndAnswersFalseWithTheLast()
        {
            Initialize(mPatients);
            var first = new List<string[]>();
            var last = new List<string[]>();
            // With size 2 the first call returns patient 7's two rows and true; the second returns
            // the rows of patients 9 and 10 and false.
            Assert.True(mDatasource.GetData(2, first));
            Assert.False(mDatasource.GetData(2, last));
            Assert.Equal(new[] { "555-0101", "555-0102" }, first.Select(aRow => aRow[1]));
            Assert.Equal(new[] { "555-0109", "555-0110" }, last.Select(aRow => aRow[1]));
        }

        // settings

        [Theory]
        [InlineData("{'DeveloperApiKey':'','CustomApiKey':'custom'}", "DeveloperApiKey")]
        [InlineData("{'DeveloperApiKey':'dev','CustomApiKey':''}", "CustomApiKey")]
        public void SettingsWithAnEmptyKeyAreRefused(string aSettings, string aKey)
        {
            Assert.Equal(aKey, Assert.Throws<ArgumentException>(() => mDatasource.Initialize(aSettings, true)).Message);
        }

        [Fact]
        public void NullSettingsAreRefused()
        {
            // The JSON literal null is refused; Assert.Throws demands exactly Exception, not a
            // subclass.
            Assert.Equal("Invalid OpenDental settings.", Assert.Throws<Exception>(() => mDatasource.Initialize("null", true)).Message);
        }

        // API errors

        [Fact]
        public void WrongKeysReachTheCallerWithStatusAndBodyLogged()
        {
            Assert.Equal(WebExceptionStatus.ProtocolError, Assert.Throws<WebException>(() => Initialize(mPatients, "wrong")).Status);
            Assert.Contains(mLog, aLine => aLine.StartsWith("Debug") && aLine.Contains("[Unauthorized:") && aLine.Contains("Invalid developer key"));
        }

        [Fact]
        public void BundleWithoutEntriesIsRefused()
        {
            // An empty patient array gives a Bundle whose entry list is empty, which fails
            // initialization and is logged as a Warning first.
            Assert.Equal("Empty GetPatientResponse() result", Assert.Throws<Exception>(() => Initialize("[]")).Message);
            Assert.Contains(mLog, aLine => aLine.StartsWith("Warning OpenDental GetPatientResponse() returned no entries."));
        }

        [Fact]
        public void UnreadablePatientIsSkippedAndTheNextStillGivesRows()
        {
            // The first entry's resource is null, so patient index 0 is skipped with a Debug line,
            // and patient 9 still yields exactly one row.
            Initialize("[null," + mPhoneOnly + "]");
            var rows = new List<string[]>();
            Assert.False(mDatasource.GetData(100, rows));
            Assert.Contains("Debug OpenDental GetData() patient skipped at PatientIndex 0", mLog);
            Assert.Equal("555-0109", Assert.Single(rows)[1]);
        }
    }
}
