// Example host program: it does the CloudCTI host's part, which these machines do not have. It runs a full
// import with the settings JSON of the file named on its command line and prints the rows, tab separated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RUCS2017DatasourceOpenDental;

namespace Example
{
    public class TExample
    {
        public static int Main(string[] aArgs)
        {
            var datasource = new TDatasourceOpenDental();
            datasource.LogEvent += (aLevel, aMessage) => Console.Error.WriteLine(String.Format("{0}: {1}", aLevel, aMessage));
            try
            {
                // A missing argument, an unreadable file and refused settings all end here: only
                // the message is printed and the exit code is 1.
                datasource.Initialize(File.ReadAllText(aArgs[0]), true);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            Console.WriteLine(String.Format("Total: {0}", datasource.Total));
            Console.WriteLine(String.Join("\t", datasource.Fields.Select(aField => aField.FieldLabel)));
            bool more;
            do
            {
                var rows = new List<string[]>();
                // The call that answers false can still fill rows, so each batch is printed before
                // the loop tests more.
                more = datasource.GetData(2, rows);
                foreach (var row in rows)
                {
                    Console.WriteLine(String.Join("\t", row));
                }
            }
            while (more);
            return 0;
        }
    }
}
