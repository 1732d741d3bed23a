/*
 * Parses command-line switches and then either generates a descriptor repository XML file from a
 * database or validates an existing one against it through RepositoryGenerator. Main reads the
 * arguments with a small state machine: a value-taking switch sets NextArgument, so the argument
 * after it is stored as that switch's value and the state goes back to Null. After parsing, the
 * connection string is the only required value, and both file names fall back to fixed paths. Any
 * exception is caught and printed together with every inner exception's message.
 */
using System;
using System.Collections.Specialized;

using DomainObjects.Metadata.Tool.Generator;

namespace DomainObjects.Tools.RepositoryGen
{
    /// <summary>
    /// Tells the parsing loop what the next argument should fill; Null means the next argument is
    /// read as a switch.
    /// </summary>
    public enum NextArgument
    {
        Null = 0,
        ConnectionString = 1,
        Namespace = 2,
        RepositoryFileName = 3,
        TableNames = 4
    }

    class EntryPoint
    {
        [STAThread]
        static void Main(string[] args)
        {
            // With no arguments at all, a prompt and the help text are printed and nothing else
            // runs.
            if (args != null && args.Length > 0)
            {
                try
                {
                    // An empty string means "not given"; the checks after the loop test Length
                    // against zero.
                    string connectionString = string.Empty;
                    string repositoryFileName = string.Empty;
                    // No switch sets this value, so it always takes the default assigned after the
                    // loop.
                    string validationMsgFileName = string.Empty;
                    string nameSpace = string.Empty;
                    bool validate = false; 

                    StringCollection tableNames = new StringCollection();
                    NextArgument nextArgument = NextArgument.Null;

                    // A value switch given as the last argument leaves nextArgument set and is
                    // dropped without a message. A value is never checked for being a switch, so
                    // "/connectStr /namespace" stores "/namespace" as the connection string.
                    foreach (string argument in args)
                    {
                        switch (nextArgument)
                        {
                            case NextArgument.ConnectionString:
                                connectionString = argument;
                                nextArgument = NextArgument.Null;
                                break;
                            case NextArgument.Namespace:
                                nameSpace = argument;
                                nextArgument = NextArgument.Null;
                                break;
                            case NextArgument.RepositoryFileName:
                                repositoryFileName = argument;
                                nextArgument = NextArgument.Null;
                                break;
                            case NextArgument.TableNames:
                                // "Orders;Customers" adds two names, and a repeated /tables
                                // appends to the list. Split keeps empty entries, so "A;;B" or a
                                // trailing ';' adds empty strings.
                                tableNames.AddRange(argument.Split(';'));
                                nextArgument = NextArgument.Null;
                                break;

                            default:
                                // The ignoreCase argument of true makes switch matching
                                // case-insensitive, so "/CONNECTSTR" is accepted too.
                                if (string.Compare(argument, "/connectStr", true) == 0 || string.Compare(argument, "/connectString", true) == 0)
                                {
                                    nextArgument = NextArgument.ConnectionString;
                                }
                                else if (string.Compare(argument, "/namespace", true) == 0) 
                                {
                                    nextArgument = NextArgument.Namespace;
                                }
                                else if (string.Compare(argument, "/repositoryFileName", true) == 0) 
                                {
                                    nextArgument = NextArgument.RepositoryFileName;
                                }
                                else if (string.Compare(argument, "/tables", true) == 0) 
                                {
                                    nextArgument = NextArgument.TableNames;
                                }
                                else if (string.Compare(argument, "/validate", true) == 0) 
                                {
                                    validate = true;
                                }
                                else if (argument == "/?" || string.Compare(argument, "/help", true) == 0)
                                {
                                    DisplayHelpMessage();
                                    if(args.Length == 1)
                                        return;
                                }
                                else
                                {
                                    // Any unrecognised argument in switch position ends the
                                    // program before anything is generated or validated.
                                    Console.WriteLine("Incorrect command-line specified. Use the '/?' switch for help.");
                                    return;
                                }

                                break;
                        }
                    }

                    if(connectionString.Length == 0)
                    {
                        Console.WriteLine("Database connection string is required. Use the '/?' switch for help.");
                        return;
                    }

                    // The defaults apply whichever mode runs, so generation writes to this path
                    // and validation reads from it.
                    if(repositoryFileName.Length == 0)
                    {
                        repositoryFileName = @"C:\Repository.xml";
                    }

                    if(validationMsgFileName.Length == 0)
                    {
                        validationMsgFileName = @"C:\RepositoryValidationMessages.txt";
                    }

                    // The using block disposes the generator even when a call throws. /validate
                    // takes precedence wherever it appears, and then the namespace and table list
                    // go unused.
                    using(RepositoryGenerator gen = new RepositoryGenerator(connectionString))
                    {
                        if(validate)
                        {
                            gen.ValidateDescriptorRepositoryFile(repositoryFileName, validationMsgFileName);
                        }
                        else
                        {
                            gen.CreateDescriptorRepositoryFile(repositoryFileName, nameSpace, "DomainObjects.Test", tableNames);
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("An error occured. Description -> " + e.Message);

                    // The chain is walked outermost first, so causes wrapped by the generator are
                    // printed one per line.
                    while (e.InnerException != null)
                    {
                        e = e.InnerException;
                        Console.WriteLine("Inner exception -> " + e.Message);
                    }
                }
            }
            else
            {
                Console.WriteLine("Please specify the connection string for the database.");
                DisplayHelpMessage();
            }
        }

        /// <summary>
        /// Called for "/?" and "/help" and when no arguments are given; it only writes to the
        /// console.
        /// </summary>
        private static void DisplayHelpMessage()
        {
            Console.WriteLine();
            Console.WriteLine("USAGE: ");
            Console.WriteLine(@"RepositoryGen /connectStr <Connection string> [/namespace <name> /repositoryFileName <file path> /tables <list>] or [/repositoryFileName <file path> /validate]");
            Console.WriteLine("Available command-line switches:");
            Console.WriteLine("/connectStr - Connection string to the database to reverse-engineer. Required.");
            Console.WriteLine("/namespace - Namespace that will contain the classes. Optional.");
            Console.WriteLine("/repositoryFileName - Name of the repository XML file to generate or to validate. Optional.");
            Console.WriteLine("/tables - List of table names to process, delimited by ';' character. If not provided, all tables will be processed. Optional.");
            Console.WriteLine("/validate - Validate the repository file specified by /repositoryFileName against the database specified by /connectStr. Optional.");
            Console.WriteLine();
        }
    }
}
