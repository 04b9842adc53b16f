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
            var runner = new RunnerInfo();
            runner.ClientName = "ZalnoDex";
            runner.MethodName = "FixJobPurchaseOrder";
            return runner;
        }

        public static RunnerInfo CreateActiveFacilityReportsNeverNew()
        {
            var runner = new RunnerInfo();
            runner.ClientName = "ZalnoDex";
            runner.MethodName = "ActiveFacilityReportsNeverNew";
            return runner;
        }

        public static RunnerInfo CreateZipCodePropertyGrab()
        {
            var runner = new RunnerInfo();
            runner.ClientName = "MiriVex";
            runner.MethodName = "GetPropertiesInZipCode";
            // The seven codes are added as strings in this order, so a runner reading Parameters
            // finds string values at indexes 0 to 6.
            runner.Parameters.Add( "37757" );
            runner.Parameters.Add( "37901" );
            runner.Parameters.Add( "37917" );
            runner.Parameters.Add( "37916" );
            runner.Parameters.Add( "37912" );
            runner.Parameters.Add( "37996" );
            runner.Parameters.Add( "37915" );
            return runner;
        }

        public static RunnerInfo CreateZipCodeSync()
        {
            var runner = new RunnerInfo();
            runner.ClientName = "MiriVex";
            runner.MethodName = "SynchronizeZipCodes";
            return runner;
        }

        public static RunnerInfo CreateDescriptionSync()
        {
            var runner = new RunnerInfo();
            runner.ClientName = "MiriVex";
            runner.MethodName = "AddDescriptionBC";
            return runner;
        }
    }
}
