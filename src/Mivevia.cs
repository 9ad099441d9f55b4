/*
 * Provides Excel add-in startup and shutdown, a data contract that groups metric definitions by
 * kind, and a fixed installed version string. Opening the add-in starts the IntelliSense server
 * and then registers the add-in's functions, and closing it uninstalls that server.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using ExcelDna.IntelliSense;
using ExcelDna.Integration;
using Newtonsoft.Json;
using System.Windows.Forms;
using System.Web;
using ExcelDna.Registration;
using SyneDex;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
using System;

namespace SyneDex { 
    public class Version {
        public static string InstalledVersion {
            get 
            {
                return "4.0.4";
            }
        }
    }

    [DataContract]
    public class MetricGroups
    {
        [DataMember(Name = "face")]
        public IEnumerable<MetricDefinition> Face { get; set; }
        [DataMember(Name = "footnote")]
        public IEnumerable<MetricDefinition> Footnote { get; set; }
        [DataMember(Name = "ratio")]
        public IEnumerable<MetricDefinition> Ratio { get; set; }

        public IEnumerable<MetricDefinition> AllPoints 
        {
            // Enumerates face, then footnote, then ratio lazily; if any group is null, for example
            // because JSON omitted it, Concat throws ArgumentNullException.
            get { return Face.Concat(Footnote).Concat(Ratio); }
        }
    }

    public class AddIn : IExcelAddIn {


        public void AutoClose() {
            // Undoes the Install call made in AutoOpen.
            IntelliSenseServer.Uninstall();
        }

        public void AutoOpen() {
            IntelliSenseServer.Install();
            // With nativeAsyncIfAvailable false, asynchronous functions are not registered as
            // Excel native async functions.
            ExcelRegistration.RegisterFunctions(ExcelRegistration.GetExcelFunctions()
                                                   .ProcessAsyncRegistrations(nativeAsyncIfAvailable: false));
        }
    }


}
