/*
 * Runs every file named on the command line through one BizComponent_OML. Each file is read as HL7
 * pipe text, parsed by one shared PipeParser and passed to DoProcess, and the file name and result
 * are printed. The component's database comes from HEALTHCARE_DB, or from LocalDatabase when that
 * variable is unset. The first exception prints its message, skips the remaining files and exits
 * with 1.
 */
using System;
using System.IO;
using IxviTra.Adapter.BizComponent.Base;
using IxviTra.Adapter.BizComponent.OML;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;
using NHapi.Base.Parser;

namespace IxviTra.Adapter
{
    public static class Program
    {
        // the local MariaDB stand-in that stubs/start-db.sh starts
        private const string LocalDatabase = "Server=127.0.0.1;Port=3306;Database=HealthCare;User ID=healthcare;Password=healthcare";

        public static Database CreateDatabase()
        {
            return new SqlDatabase(Environment.GetEnvironmentVariable("HEALTHCARE_DB") ?? LocalDatabase);
        }

        public static int Main(string[] args)
        {
            IBizComponent component = new BizComponent_OML { ctx = CreateDatabase() };
            var parser = new PipeParser();
            foreach (var file in args)
            {
                try
                {
                    Console.WriteLine(file + ": " + component.DoProcess(parser.Parse(File.ReadAllText(file))));
                }
                catch (Exception e)
                {
                    Console.WriteLine(file + ": " + e.Message);
                    return 1;
                }
            }
            // This is also the result when no file arguments are given.
            return 0;
        }
    }
}
