/*
 * Gives each test its own temporary directory with a company folder, holding the JSON records each
 * IQ request function serves, and a run folder holding Exports and Imports. The constructor writes
 * every default setting into ConfigurationManager.AppSettings and sends Console output to a
 * StringWriter. Tests seed data with Data, Stock or Document, run a job with Run or RunProcess,
 * and read back with Csv and Results. Settings, the console and the program's statics are
 * process-wide, so the attribute below turns off parallel test runs.
 */
using CsvHelper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// The program keeps its settings, logger and pending exports in static state
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeltaVio.Tests
{
    // A test's own stand-in company (IQ Enterprise Directory) and File Base Directory, set as the
    // program's settings, with the program's console output captured.
    class TestRun
    {
        public readonly string Company;
        public readonly string Base;
        public readonly StringWriter Output = new StringWriter();
        private readonly Dictionary<string, string> settings;

        public TestRun()
        {
            // The GUID in N format, 32 hex digits, makes each instance's directory distinct.
            string dir = Path.Combine(Path.GetTempPath(), "backend-tests", Guid.NewGuid().ToString("N"));
            Company = Path.Combine(dir, "company");
            Base = Path.Combine(dir, "run");
            Directory.CreateDirectory(Company);
            // Exports is made here because Document and the tests write into it. Imports is left
            // for Exporter to create.
            Directory.CreateDirectory(Path.Combine(Base, "Exports"));
            settings = new Dictionary<string, string>
            {
                ["IQ Company Number"] = "001",
                ["IQ Terminal Number"] = "1",
                ["IQ User Number"] = "7",
                ["IQ User Password"] = "secret",
                ["IQ Partner Passphrase"] = "partner",
                ["IQ Enterprise Directory"] = Company,
                ["Cashier Number"] = "1",
                ["Filter Invoices"] = "false",
                ["Invoice Days"] = "30",
                ["Override negative stock"] = "false",
                ["Override account on hold"] = "false",
                ["Override stock on hold"] = "false",
                ["Override sales rep on hold"] = "false",
                ["Override sales rep invalid"] = "false",
                ["File Base Directory"] = Base,
                ["Order Path Template"] = "SO-*.xml",
                ["Quote Path Template"] = "QU-*.xml",
                ["Log To File"] = "false",
                ["Log File"] = Path.Combine(Base, "BackEnd.log"),
            };
            foreach (var setting in settings)
            {
                // Settings go through Set so the dictionary and AppSettings start out equal.
                Set(setting.Key, setting.Value);
            }
            // This replaces the process-wide console writer, so Output collects only what is
            // written after this instance is built.
            Console.SetOut(Output);
        }

        public void Set(string key, string value)
        {
            // The dictionary copy keeps later Set calls in the config file RunProcess writes.
            settings[key] = value;
            ConfigurationManager.AppSettings.Set(key, value);
        }

        // Runs a job as the program's start does
        public int Run(params string[] args)
        {
            return Program.Main(args);
        }

        // Runs a job in a process of its own, with these settings in its config file
        public (int exitCode, string output) RunProcess(params string[] args)
        {
            // The app folder sits beside company and run inside this test's directory.
            string app = Path.Combine(Base, "..", "app");
            Directory.CreateDirectory(app);
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            }
            // The settings are saved as BackEnd.dll.config beside the copied assembly, the file
            // ConfigurationManager reads for that app.
            new XElement("configuration", new XElement("appSettings",
                settings.Select(s => new XElement("add", new XAttribute("key", s.Key), new XAttribute("value", s.Value)))))
                .Save(Path.Combine(app, "BackEnd.dll.config"));

            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(app, "BackEnd.dll"));
            args.ToList().ForEach(start.ArgumentList.Add);
            using (Process process = Process.Start(start))
            {
                // Standard output is read to its end before WaitForExit, so a full pipe can't
                // stall the child while the test waits.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        // Writes the records that an IQ request function serves, e.g. "Debtor_Attributes"
        public void Data(string function, IEnumerable<object> records)
        {
            File.WriteAllText(Path.Combine(Company, function + ".json"), JsonConvert.SerializeObject(records));
        }

        public static object[] Records(int count, Func<int, object> record)
        {
            // Record i is produced for i from 0 to count minus 1, so a record's index matches its
            // CSV row.
            return Enumerable.Range(0, count).Select(record).ToArray();
        }

        public string CsvPath(string name)
        {
            return Path.Combine(Base, "Imports", name + ".csv");
        }

        // The rows of an exported CSV file, by column
        public List<Dictionary<string, string>> Csv(string name)
        {
            var rows = new List<Dictionary<string, string>>();
            using (var reader = new StreamReader(CsvPath(name)))
            using (var csv = new CsvReader(reader, CultureInfo.InvariantCulture))
            {
                // An empty file, as a refused call leaves, gives no rows instead of failing on a
                // missing header.
                if (!csv.Read())
                {
                    return rows;
                }
                csv.ReadHeader();
                while (csv.Read())
                {
                    // Every header column is read for each row; a key a row lacked reads as an
                    // empty string.
                    rows.Add(csv.HeaderRecord.ToDictionary(h => h, h => csv.GetField(h)));
                }
            }
            return rows;
        }

        // Writes an order or quote file into Exports: a Document and a line per stock code and quantity
        public void Document(string fileName, params (string code, int quantity)[] lines)
        {
            // Every document has the debtor ACME01, with an Item for each code and quantity pair.
            new XElement("Sales_Order",
                new XElement("Document", new XElement("Debtor_Account", "ACME01")),
                new XElement("Items", lines.Select(l => new XElement("Item",
                    new XElement("Stock_Code", l.code), new XElement("Quantity", l.quantity)))))
                .Save(Path.Combine(Base, "Exports", fileName));
        }

        public void Stock(params (string code, int onhand)[] items)
        {
            // This overwrites Stock_Attributes.json with just these items, each with no sell
            // prices.
            Data("Stock_Attributes", items.Select(i => (object)new { stock_code = i.code, onhand = i.onhand, sell_prices = new object[0] }));
        }

        // The results file left beside a moved order or quote file in Exports/folder
        public string Results(string folder, string fileName)
        {
            // The moved document must exist; its results file is its own name plus Results.txt,
            // e.g. SO-1001.xmlResults.txt.
            Assert.True(File.Exists(Path.Combine(Base, "Exports", folder, fileName)));
            return File.ReadAllText(Path.Combine(Base, "Exports", folder, fileName + "Results.txt"));
        }
    }
}
