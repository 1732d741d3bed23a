/*
 * Reads the current schema's base-table columns from PostgreSQL through information_schema, then
 * either writes them out as an XML descriptor repository or checks an existing repository file
 * against them. The constructor opens one connection that stays open until Dispose. Both public
 * methods run the same query on that connection through ReadColumns. Generation relies on the
 * query returning each table's columns together in column order. Validation builds lookups keyed
 * by table and "table.column" and writes one line per mismatch to a text file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Xml;

using Npgsql;

namespace DomainObjects.Metadata.Tool.Generator
{
    public class RepositoryGenerator : IDisposable
    {
        /// <summary>
        /// The primary-key flag comes from left-joining the table's PRIMARY KEY constraint and its
        /// key columns, so a column outside the key gets a null k.column_name and reads false.
        /// Ordering by table_name then ordinal_position keeps each table's rows contiguous.
        /// </summary>
        private const string ColumnsQuery = @"SELECT c.table_name, c.column_name, c.data_type, k.column_name IS NOT NULL AS primarykey
FROM information_schema.tables t JOIN information_schema.columns c USING (table_schema, table_name)
LEFT JOIN information_schema.table_constraints p ON p.table_schema = t.table_schema AND p.table_name = t.table_name AND p.constraint_type = 'PRIMARY KEY'
LEFT JOIN information_schema.key_column_usage k ON k.constraint_schema = p.constraint_schema AND k.constraint_name = p.constraint_name AND k.column_name = c.column_name
WHERE t.table_schema = current_schema() AND t.table_type = 'BASE TABLE' ORDER BY c.table_name, c.ordinal_position";

        /// <summary>
        /// Opened in the constructor and reused by every ReadColumns call until Dispose.
        /// </summary>
        private NpgsqlConnection connection;

        public RepositoryGenerator(string connectionString)
        {
            connection = new NpgsqlConnection(connectionString);
            connection.Open();
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        public void CreateDescriptorRepositoryFile(string repositoryFileName, string nameSpace, string assemblyName, StringCollection tableNames)
        {
            // An empty namespace gives bare class names, e.g. "rg_orders, Asm" instead of
            // "Shop.rg_orders, Asm".
            string classPrefix = nameSpace.Length > 0 ? nameSpace + "." : string.Empty;
            XmlDocument document = new XmlDocument();
            document.AppendChild(document.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement repository = document.CreateElement("descriptor-repository");
            document.AppendChild(repository);
            // Holds the descriptor of the table currently being filled; it stays null until the
            // first row that passes the filter.
            XmlElement classDescriptor = null;

            foreach (DataRow row in ReadColumns().Rows)
            {
                string table = (string)row["table_name"];
                // An empty collection keeps every table. The output order follows the query's
                // table order, not the order of tableNames.
                if (tableNames.Count > 0 && !tableNames.Contains(table))
                {
                    continue;
                }

                // A new descriptor starts whenever the table name differs from the previous kept
                // row. This only gives one descriptor per table because the query returns each
                // table's rows together.
                if (classDescriptor == null || classDescriptor.GetAttribute("table") != table)
                {
                    classDescriptor = document.CreateElement("class-descriptor");
                    classDescriptor.SetAttribute("class", classPrefix + table + ", " + assemblyName);
                    classDescriptor.SetAttribute("table", table);
                    repository.AppendChild(classDescriptor);
                }

                XmlElement field = document.CreateElement("field-descriptor");
                field.SetAttribute("name", (string)row["column_name"]);
                field.SetAttribute("column", (string)row["column_name"]);
                field.SetAttribute("db-type", (string)row["data_type"]);
                // Non-key columns omit the attribute entirely, and validation reads a missing
                // attribute as false.
                if ((bool)row["primarykey"])
                {
                    field.SetAttribute("primarykey", "true");
                }
                classDescriptor.AppendChild(field);
            }

            document.Save(repositoryFileName);
        }

        public void ValidateDescriptorRepositoryFile(string repositoryFileName, string validationMsgFileName)
        {
            XmlDocument document = new XmlDocument();
            document.Load(repositoryFileName);

            // Gets one entry per column, so table names repeat; only Contains is used on it.
            StringCollection tables = new StringCollection();
            Dictionary<string, DataRow> columns = new Dictionary<string, DataRow>();
            foreach (DataRow row in ReadColumns().Rows)
            {
                tables.Add((string)row["table_name"]);
                // The key is "table.column", e.g. "rg_orders.total", matching the key built for
                // each field-descriptor.
                columns[row["table_name"] + "." + row["column_name"]] = row;
            }

            bool valid = true;
            using (StreamWriter writer = new StreamWriter(validationMsgFileName))
            {
                foreach (XmlElement classDescriptor in document.DocumentElement.SelectNodes("class-descriptor"))
                {
                    string table = classDescriptor.GetAttribute("table");
                    // A missing table yields a single message and its field-descriptors are not
                    // checked.
                    if (!tables.Contains(table))
                    {
                        writer.WriteLine("Table " + table + " is missing.");
                        valid = false;
                        continue;
                    }

                    foreach (XmlElement field in classDescriptor.SelectNodes("field-descriptor"))
                    {
                        string column = table + "." + field.GetAttribute("column");
                        DataRow row;
                        if (!columns.TryGetValue(column, out row))
                        {
                            writer.WriteLine("Column " + column + " is missing.");
                            valid = false;
                            continue;
                        }

                        // The comparison is exact text against information_schema's data_type,
                        // e.g. "character varying" versus "text".
                        if (field.GetAttribute("db-type") != (string)row["data_type"])
                        {
                            writer.WriteLine("Column " + column + " is " + row["data_type"] + ", not " + field.GetAttribute("db-type") + ".");
                            valid = false;
                        }

                        // A missing or non-"true" attribute counts as not a key, so only a
                        // mismatch in either direction is reported.
                        if ((field.GetAttribute("primarykey") == "true") != (bool)row["primarykey"])
                        {
                            writer.WriteLine("Column " + column + " differs in primarykey.");
                            valid = false;
                        }
                    }
                }

                // The success line is written only when no mismatch was found, so the file holds
                // either mismatch lines or this single line.
                if (valid)
                {
                    writer.WriteLine(repositoryFileName + " is valid.");
                }
            }
        }

        /// <summary>
        /// Runs the query anew on the shared open connection and returns rows with table_name,
        /// column_name, data_type and the boolean primarykey.
        /// </summary>
        private DataTable ReadColumns()
        {
            DataTable columns = new DataTable();
            using (NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(ColumnsQuery, connection))
            {
                adapter.Fill(columns);
            }
            return columns;
        }
    }
}
