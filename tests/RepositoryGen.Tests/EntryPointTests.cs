/*
 * Runs the generator assembly's entry point in-process with command-line arguments and captures
 * what it prints to the console. The database tests run against a local PostgreSQL server. Each of
 * them first drops and recreates three tables, then checks the generated XML or the validation
 * message file. Tests that only check printed usage, argument errors or failures assert on the
 * captured output alone.
 */
using System;
using System.IO;
using System.Xml;

using DomainObjects.Metadata.Tool.Generator;
using Npgsql;
using Xunit;

namespace DomainObjects.Tools.RepositoryGen.Tests
{
    public class EntryPointTests
    {
        private const string ConnectionString = "Host=localhost;Username=postgres;Password=postgres;Database=postgres";

        /// <summary>
        /// Console.Out is swapped for a StringWriter and restored in finally, even when the entry
        /// point throws. The method returns everything printed during the run.
        /// </summary>
        private static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                typeof(RepositoryGenerator).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// Each call opens its own connection. Several semicolon-separated statements can go into
        /// one call.
        /// </summary>
        private static void Execute(string sql)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(ConnectionString))
            {
                connection.Open();
                new NpgsqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Recreates a known state. rg_customer has an integer primary key id and a varchar name,
        /// rg_orders has no primary key, and rg_other is a third table. The method returns the temp
        /// path the repository file is written to.
        /// </summary>
        private static string CreateTables()
        {
            Execute("DROP TABLE IF EXISTS rg_customer, rg_orders, rg_other;"
                + "CREATE TABLE rg_customer (id integer PRIMARY KEY, name varchar(50));"
                + "CREATE TABLE rg_orders (total numeric);"
                + "CREATE TABLE rg_other (note text)");
            return Path.Combine(Path.GetTempPath(), "rg_repository.xml");
        }

        [Fact]
        public void UsageAndCommandLineMistakesArePrinted()
        {
            Assert.StartsWith("Please specify the connection string for the database.", Run());
            Assert.Contains("USAGE:", Run("/?"));
            Assert.StartsWith("Incorrect command-line specified.", Run("/unknown"));
            Assert.StartsWith("Database connection string is required.", Run("/namespace", "Shop"));
        }

        [Fact]
        public void GenerateWritesTheNamedTablesWithTheirColumnsAndPrimaryKeys()
        {
            string repositoryFileName = CreateTables();
            // Empty output means nothing was printed on success. The /tables value is split on
            // ';'. The expected XML lists rg_customer before rg_orders despite the argument order,
            // leaves out rg_other, and shows varchar(50) reported as "character varying".
            Assert.Equal(string.Empty, Run("/connectStr", ConnectionString, "/namespace", "Shop", "/tables", "rg_orders;rg_customer", "/repositoryFileName", repositoryFileName));

            XmlDocument document = new XmlDocument();
            document.Load(repositoryFileName);
            Assert.Equal("<descriptor-repository>"
                + "<class-descriptor class=\"Shop.rg_customer, DomainObjects.Test\" table=\"rg_customer\">"
                + "<field-descriptor name=\"id\" column=\"id\" db-type=\"integer\" primarykey=\"true\" />"
                + "<field-descriptor name=\"name\" column=\"name\" db-type=\"character varying\" /></class-descriptor>"
                + "<class-descriptor class=\"Shop.rg_orders, DomainObjects.Test\" table=\"rg_orders\">"
                + "<field-descriptor name=\"total\" column=\"total\" db-type=\"numeric\" /></class-descriptor>"
                + "</descriptor-repository>", document.DocumentElement.OuterXml);
        }

        [Fact]
        public void ValidateFindsAMatchingFileValidAndReportsEachMismatch()
        {
            string repositoryFileName = CreateTables();
            // Without /tables, all tables in the schema are written, so this file covers rg_other
            // too.
            Run("/connectStr", ConnectionString, "/repositoryFileName", repositoryFileName);
            Run("/connectStr", ConnectionString, "/repositoryFileName", repositoryFileName, "/validate");
            Assert.Equal(new string[] { repositoryFileName + " is valid." }, File.ReadAllLines(@"C:\RepositoryValidationMessages.txt"));

            // Each change produces one expected line. Dropping the key and changing name to text
            // alter rg_customer, renaming total makes it missing, and dropping rg_other makes the
            // whole table missing. The lines appear in the file's descriptor and field order.
            Execute("ALTER TABLE rg_customer ALTER COLUMN name TYPE text, DROP CONSTRAINT rg_customer_pkey;"
                + "ALTER TABLE rg_orders RENAME total TO sum; DROP TABLE rg_other");
            Run("/connectStr", ConnectionString, "/repositoryFileName", repositoryFileName, "/validate");
            Assert.Equal(new string[]
            {
                "Column rg_customer.id differs in primarykey.",
                "Column rg_customer.name is text, not character varying.",
                "Column rg_orders.total is missing.",
                "Table rg_other is missing."
            }, File.ReadAllLines(@"C:\RepositoryValidationMessages.txt"));
        }

        [Fact]
        public void FailuresArePrintedWithTheirInnerExceptions()
        {
            // Port 1 makes the connection fail, so the failure message and its inner exception
            // text are printed.
            string output = Run("/connectStr", "Host=localhost;Port=1;Username=postgres");
            Assert.StartsWith("An error occured. Description -> ", output);
            Assert.Contains("Inner exception -> ", output);
            // Validating a file that does not exist fails while loading it, and that failure is
            // printed.
            Assert.StartsWith("An error occured. Description -> Could not find file", Run("/connectStr", ConnectionString, "/repositoryFileName", "rg_missing.xml", "/validate"));
        }
    }
}
