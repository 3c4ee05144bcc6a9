using CsvHelper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TeltaVio
{
    // Collects the pages of an export and writes them as one CSV file when its run ends.
    static class Exporter
    {
        // Rows held per export name until the call that ends its run
        private static Dictionary<string, List<JObject>> pendingRows = new Dictionary<string, List<JObject>>();

        /// <summary>
        /// Holds the rows of data, a JArray of JObjects or null, under name. With isLastPage
        /// false more pages may follow; with true all rows held for name are written to
        /// File Base Directory/Imports/name.csv and the run of name ends.
        /// </summary>
        public static void ExportLargeData(object data, string name, bool isLastPage)
        {
            if (!pendingRows.TryGetValue(name, out List<JObject> rows))
            {
                rows = new List<JObject>();
                pendingRows[name] = rows;
            }
            if (data is JArray page)
            {
                rows.AddRange(page.OfType<JObject>());
            }
            if (!isLastPage)
            {
                return;
            }
            pendingRows.Remove(name);

            var importsDir = Path.Combine(ConfigurationManager.AppSettings.Get("File Base Directory"), "Imports");
            Directory.CreateDirectory(importsDir);
            var csvPath = Path.Combine(importsDir, name + ".csv");

            // The header holds every key, in the order first seen; a row without a key leaves it empty
            List<string> header = rows.SelectMany(row => row.Properties().Select(p => p.Name)).Distinct().ToList();
            using (StreamWriter sw = new StreamWriter(csvPath, false))
            using (CsvWriter csv = new CsvWriter(sw, CultureInfo.InvariantCulture))
            {
                if (header.Count > 0)
                {
                    header.ForEach(csv.WriteField);
                    csv.NextRecord();
                }
                foreach (JObject row in rows)
                {
                    header.ForEach(key => csv.WriteField(CsvValue(row[key])));
                    csv.NextRecord();
                }
            }
            Logger.instance.Log($"[Exporter] Wrote {rows.Count} rows to {csvPath}");
        }

        // A nested array or object is written as compact JSON, a date as ISO 8601, a value as its text
        private static string CsvValue(JToken token)
        {
            switch (token?.Type)
            {
                case null:
                case JTokenType.Null:
                    return "";
                case JTokenType.Object:
                case JTokenType.Array:
                    return token.ToString(Formatting.None);
                case JTokenType.Date:
                    return ((DateTime)token).ToString("s", CultureInfo.InvariantCulture);
                default:
                    return ((JValue)token).ToString(CultureInfo.InvariantCulture);
            }
        }
    }
}
