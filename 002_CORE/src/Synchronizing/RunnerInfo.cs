/*
 * Describes a one-off run of a named method for a named client, with its parameters, timing,
 * results and last error. StartDate is taken from local time at construction, while EndDate keeps
 * its default until a caller sets it. The static factories return ready-made descriptions for
 * fixed client and method pairs. Only the zip-code property grab adds parameters.
 */
using System;
using System.Collections.Generic;

namespace CORE.Synchronizing
{
    public class RunnerInfo
    {
        public string FromKey { get; set; }
        public DateTime StartDate { get; set; } = DateTime.Now;
        public DateTime EndDate { get; set; }
        public string ClientName { get; set; }
        public string MethodName { get; set; }
        public object Results { get; set; }

        public string FileLocation { get; set; }
        public string LastError { get; set; }

        public List<object> Parameters { get; set; } = new List<object>();


        /// <summary>
        /// Each factory returns a fresh instance, so callers can add parameters or results without
        /// affecting other runs.
        /// </summary>
        public static RunnerInfo CreatePONumberFix()
        {
            var x = new RunnerInfo();
            x.ClientName = "ZalnoDex";
            x.MethodName = "FixJobPurchaseOrder";
            return x;
        }

        public static RunnerInfo CreateActiveFacilityReportsNeverNew()
        {
            var x = new RunnerInfo();
            x.ClientName = "ZalnoDex";
            x.MethodName = "ActiveFacilityReportsNeverNew";
            return x;
        }

        public static RunnerInfo CreateZipCodePropertyGrab()
        {
            var x = new RunnerInfo();
            x.ClientName = "MiriVex";
            x.MethodName = "GetPropertiesInZipCode";
            // The seven codes are added as strings in this order, so a runner reading Parameters
            // finds string values at indexes 0 to 6.
            x.Parameters.Add( "37757" );
            x.Parameters.Add( "37901" );
            x.Parameters.Add( "37917" );
            x.Parameters.Add( "37916" );
            x.Parameters.Add( "37912" );
            x.Parameters.Add( "37996" );
            x.Parameters.Add( "37915" );
            return x;
        }

        public static RunnerInfo CreateZipCodeSync()
        {
            var x = new RunnerInfo();
            x.ClientName = "MiriVex";
            x.MethodName = "SynchronizeZipCodes";
            return x;
        }

        public static RunnerInfo CreateDescriptionSync()
        {
            var x = new RunnerInfo();
            x.ClientName = "MiriVex";
            x.MethodName = "AddDescriptionBC";
            return x;
        }
    }
}
