/*
 * Imports exported order and quote XML files from the Exports folder under the configured base
 * directory, submits each one to the API, and sorts it into a failed or successful subfolder. Both
 * methods make sure the folders exist, list matching files, parse each file, park it in the failed
 * folder, submit it, and on success move it on to the successful folder. Each file that parses
 * gets a companion Results.txt next to it. Paths, search patterns and the IQ user and company
 * numbers all come from app settings.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using CsvHelper;
using CsvHelper.Configuration;

namespace TeltaVio
{
    /// <summary>
    /// Has only static methods, so it keeps no state between calls; each call reads the settings
    /// again and rescans the folder.
    /// </summary>
    class Importer
    {
        /// <summary>
        /// Processes every order file in Exports in one pass. The API does the submission, and
        /// whether it returns null or not decides where the file ends up.
        /// </summary>
        public static void ImportAllOrders(API api)
        {            
            // The folders are created in the order base, Exports, FailedOrderImports, so the
            // failed folder exists before any file is moved into it.
            var baseDir = ConfigurationManager.AppSettings.Get("File Base Directory");
            var exportsDir = Path.Combine(baseDir, "Exports");
            if (!Directory.Exists(baseDir))
            {
                Directory.CreateDirectory(baseDir);
            }
            if (!Directory.Exists(exportsDir))
            {
                Directory.CreateDirectory(exportsDir);
            }
            var exportsFailedDir = Path.Combine(exportsDir, "FailedOrderImports");
            if (!Directory.Exists(exportsFailedDir))
            {
                Directory.CreateDirectory(exportsFailedDir);
            }

            var orderPathTemplate = ConfigurationManager.AppSettings.Get("Order Path Template");
            // GetFiles returns a snapshot array, so moving files out during the loop does not
            // disturb it. TopDirectoryOnly stops files already sorted into the subfolders from
            // being picked up again.
            foreach (var xmlPath in Directory.GetFiles(exportsDir, orderPathTemplate, SearchOption.TopDirectoryOnly))
            {
                // Declared outside the try so that the parsed element is still in scope after the
                // catch.
                XElement order;
                try
                {
                    using (StreamReader SR = new StreamReader(xmlPath))
                    {
                        // Only XmlException is handled. An IO error while reading propagates and
                        // stops the remaining files.
                        order = XElement.Parse(SR.ReadToEnd());
                    }
                }
                catch (System.Xml.XmlException e)
                {
                    // Malformed XML goes to the failed folder, so it blocks no other order
                    Logger.instance.Log($"Error reading order file \"{xmlPath}\": {e.Message}");
                    // Because overwrite is true, this replaces an earlier file of the same name in
                    // the failed folder.
                    File.Move(xmlPath, Path.Combine(exportsFailedDir, Path.GetFileName(xmlPath)), true);
                    continue;
                }
                var xmlFile = new FileInfo(xmlPath);

                // Rebuilds the same path as xmlPath from Exports and the file name.
                var originXMLPath = Path.Combine(exportsDir, xmlFile.Name);
                var failedXMLPath = Path.Combine(exportsFailedDir, xmlFile.Name);
                // The file moves to the failed folder before submission. If SubmitOrder throws,
                // the file is already out of Exports and is not retried on the next run. Only a
                // confirmed success moves it on.
                File.Move(originXMLPath, failedXMLPath, true);

                // A null result means success. Any non-null result is read as a failure whose
                // first entry is the error message and whose remaining entries are detail lines.
                var submitResults = api.SubmitOrder(order);
                if (submitResults != null)
                {
                    // The results name is appended to the full file name, so SO-1042.xml gives
                    // SO-1042.xmlResults.txt, written beside the failed XML.
                    string resultsFileName = Path.GetFileName(xmlPath) + "Results.txt";
                    string resultsPath = Path.Combine(exportsFailedDir, resultsFileName);
                    string orderNumber = Path.GetFileNameWithoutExtension(xmlPath);
                    try
                    {
                        // The order number is the text after the last dash in the name without its
                        // extension, so SO-1042 gives 1042. With no dash, LastIndexOf returns -1
                        // and Substring(0) keeps the whole name.
                        var lastDash = orderNumber.LastIndexOf("-");
                        orderNumber = orderNumber.Substring(lastDash + 1);
                    }
                    catch (Exception e)
                    {
                        Logger.instance.Log($"Error extracting order number from order file name \"{xmlPath}\": {e.ToString()}");
                    }
                    string errorMessage = submitResults[0];
                    // TakeLast(Count - 1) skips the first entry. For example, three entries give a
                    // message from the first and data from the second and third joined by a
                    // newline.
                    string errorData = string.Join("\n", submitResults.TakeLast(submitResults.Count - 1));
                    // Each string value carries its own literal quotes, while
                    // Product_Needs_To_Follow_Up is left as a bare true. The anonymous type's
                    // ToString renders this as { Name = value, ... } in declaration order, and
                    // that text is what the results file holds. Timestamp is local time on a
                    // 12-hour clock with an AM/PM designator.
                    dynamic resultsData = new
                    {
                        Integration_Name = "\"IQ Retail\"",
                        Integration_Version = "\"1.0\"",
                        Product_Needs_To_Follow_Up = "true",
                        Follow_Up_Text = $"\"Telrenix order #{orderNumber} failed to import into IQ Retail.\"",
                        IQRetailID = $"\"{orderNumber}\"",
                        ERP_ID = $"\"{orderNumber}\"",
                        ERP_Type = "\"order\"",
                        Timestamp = $"\"{DateTime.Now.ToString("yyyy'-'MM'-'dd hh':'mm':'ss tt")}\"",
                        Error_Message = $"\"{errorMessage}\"",
                        Error_Data = $"\"{errorData}\"",
                        IQ_User_Number = $"\"{ConfigurationManager.AppSettings.Get("IQ User Number")}\"",
                        IQ_Company_Number = $"\"{ConfigurationManager.AppSettings.Get("IQ Company Number")}\""
                    };
                    // Opening with append set to false overwrites a results file left by an
                    // earlier run for the same file name.
                    using (StreamWriter sw = new StreamWriter(resultsPath, false))
                    {
                        // resultsData is dynamic, so the cast makes the argument statically a
                        // string and WriteLine binds to its string overload.
                        sw.WriteLine((string)resultsData.ToString());
                    }
                }
                else
                {
                    // The success folder is created only when the first success happens, whereas
                    // the failed folder exists from the start.
                    var exportsSucceededDir = Path.Combine(exportsDir, "SuccessfulOrderImports");
                    if (!Directory.Exists(exportsSucceededDir))
                    {
                        Directory.CreateDirectory(exportsSucceededDir);
                    }
                    var successXMLPath = Path.Combine(exportsSucceededDir, xmlFile.Name);
                    // The file is moved from failedXMLPath, where it was parked before submission,
                    // not from its original place in Exports.
                    File.Move(failedXMLPath, successXMLPath, true);
                    string orderNumber = Path.GetFileNameWithoutExtension(xmlPath);
                    try
                    {
                        var lastDash = orderNumber.LastIndexOf("-");
                        orderNumber = orderNumber.Substring(lastDash + 1);
                    }
                    catch (Exception e)
                    {
                        Logger.instance.Log($"Error extracting order number from order file name \"{xmlPath}\": {e.ToString()}");
                    }
                    // This record has the same field layout as the failure record, but with
                    // success follow-up text and empty quoted error fields.
                    dynamic resultsData = new
                    {
                        Integration_Name = "\"IQ Retail\"",
                        Integration_Version = "\"1.0\"",
                        Product_Needs_To_Follow_Up = "true",
                        Follow_Up_Text = $"\"Telrenix order #{orderNumber} successfully imported into IQ Retail.\"",
                        IQRetailID = $"\"{orderNumber}\"",
                        ERP_ID = $"\"{orderNumber}\"",
                        ERP_Type = "\"order\"",
                        Timestamp = $"\"{DateTime.Now.ToString("yyyy'-'MM'-'dd hh':'mm':'ss tt")}\"",
                        Error_Message = $"\"\"",
                        Error_Data = $"\"\"",
                        IQ_User_Number = $"\"{ConfigurationManager.AppSettings.Get("IQ User Number")}\"",
                        IQ_Company_Number = $"\"{ConfigurationManager.AppSettings.Get("IQ Company Number")}\""
                    };
                    string resultsFileName = Path.GetFileName(xmlPath) + "Results.txt";
                    using (StreamWriter sw = new StreamWriter(Path.Combine(exportsSucceededDir, resultsFileName), false))
                    {
                        sw.WriteLine((string)resultsData.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Mirrors ImportAllOrders step for step for quotes: its own search pattern setting, the
        /// FailedQuoteImports and SuccessfulQuoteImports folders, SubmitQuote, and ERP_Type quote.
        /// A change to the shared flow has to be made in both methods.
        /// </summary>
        public static void ImportAllQuotes(API api)
        {
            var baseDir = ConfigurationManager.AppSettings.Get("File Base Directory");
            var exportsDir = Path.Combine(baseDir, "Exports");            
            if (!Directory.Exists(baseDir))
            {
                Directory.CreateDirectory(baseDir);
            }
            if (!Directory.Exists(exportsDir))
            {
                Directory.CreateDirectory(exportsDir);
            }
            // Quote failures get their own folder, separate from order failures, even though both
            // importers scan the same Exports folder.
            var exportsFailedDir = Path.Combine(exportsDir, "FailedQuoteImports");
            if (!Directory.Exists(exportsFailedDir))
            {
                Directory.CreateDirectory(exportsFailedDir);
            }

            var quotePathTemplate = ConfigurationManager.AppSettings.Get("Quote Path Template");
            // If the quote pattern also matched order files, those files would be submitted as
            // quotes. The two configured patterns are what keep the two sets apart.
            foreach (var xmlPath in Directory.GetFiles(exportsDir, quotePathTemplate, SearchOption.TopDirectoryOnly))
            {
                XElement quote;
                try
                {
                    using (StreamReader SR = new StreamReader(xmlPath))
                    {
                        quote = XElement.Parse(SR.ReadToEnd());
                    }
                }
                catch (System.Xml.XmlException e)
                {
                    // Malformed XML goes to the failed folder, so it blocks no other quote
                    Logger.instance.Log($"Error reading quote file \"{xmlPath}\": {e.Message}");
                    File.Move(xmlPath, Path.Combine(exportsFailedDir, Path.GetFileName(xmlPath)), true);
                    continue;
                }
                var xmlFile = new FileInfo(xmlPath);

                var originXMLPath = Path.Combine(exportsDir, xmlFile.Name);
                var failedXMLPath = Path.Combine(exportsFailedDir, xmlFile.Name);
                // As with orders, the file is parked in the failed folder before SubmitQuote, so
                // if that call throws the file stays there.
                File.Move(originXMLPath, failedXMLPath, true);

                // Same contract as SubmitOrder: null means success, otherwise the result is an
                // error message followed by detail lines.
                var submitResults = api.SubmitQuote(quote);
                if (submitResults != null)
                {
                    string resultsFileName = Path.GetFileName(xmlPath) + "Results.txt";
                    string resultsPath = Path.Combine(exportsFailedDir, resultsFileName);
                    string quoteNumber = Path.GetFileNameWithoutExtension(xmlPath);
                    try
                    {
                        var lastDash = quoteNumber.LastIndexOf("-");
                        quoteNumber = quoteNumber.Substring(lastDash + 1);
                    }
                    catch (Exception e)
                    {
                        Logger.instance.Log($"Error extracting quote number from quote file name \"{xmlPath}\": {e.ToString()}");
                    }
                    string errorMessage = submitResults[0];
                    string errorData = string.Join("\n", submitResults.TakeLast(submitResults.Count - 1));
                    dynamic resultsData = new
                    {
                        Integration_Name = "\"IQ Retail\"",
                        Integration_Version = "\"1.0\"",
                        Product_Needs_To_Follow_Up = "true",
                        Follow_Up_Text = $"\"Telrenix quote #{quoteNumber} failed to import into IQ Retail.\"",
                        IQRetailID = $"\"{quoteNumber}\"",
                        ERP_ID = $"\"{quoteNumber}\"",
                        ERP_Type = "\"quote\"",
                        Timestamp = $"\"{DateTime.Now.ToString("yyyy'-'MM'-'dd hh':'mm':'ss tt")}\"",
                        Error_Message = $"\"{errorMessage}\"",
                        Error_Data = $"\"{errorData}\"",
                        IQ_User_Number = $"\"{ConfigurationManager.AppSettings.Get("IQ User Number")}\"",
                        IQ_Company_Number = $"\"{ConfigurationManager.AppSettings.Get("IQ Company Number")}\""
                    };
                    using (StreamWriter sw = new StreamWriter(resultsPath, false))
                    {
                        sw.WriteLine((string)resultsData.ToString());
                    }
                }
                else
                {
                    var exportsSucceededDir = Path.Combine(exportsDir, "SuccessfulQuoteImports");
                    if (!Directory.Exists(exportsSucceededDir))
                    {
                        Directory.CreateDirectory(exportsSucceededDir);
                    }
                    var successXMLPath = Path.Combine(exportsSucceededDir, xmlFile.Name);
                    // Moves the file from the failed folder into the success folder, replacing any
                    // file of the same name.
                    File.Move(failedXMLPath, successXMLPath, true);
                    string quoteNumber = Path.GetFileNameWithoutExtension(xmlPath);
                    try
                    {
                        var lastDash = quoteNumber.LastIndexOf("-");
                        quoteNumber = quoteNumber.Substring(lastDash + 1);
                    }
                    catch (Exception e)
                    {
                        Logger.instance.Log($"Error extracting quote number from quote file name \"{xmlPath}\": {e.ToString()}");
                    }
                    dynamic resultsData = new
                    {
                        Integration_Name = "\"IQ Retail\"",
                        Integration_Version = "\"1.0\"",
                        Product_Needs_To_Follow_Up = "true",
                        Follow_Up_Text = $"\"Telrenix quote #{quoteNumber} successfully imported into IQ Retail.\"",
                        IQRetailID = $"\"{quoteNumber}\"",
                        ERP_ID = $"\"{quoteNumber}\"",
                        ERP_Type = "\"quote\"",
                        Timestamp = $"\"{DateTime.Now.ToString("yyyy'-'MM'-'dd hh':'mm':'ss tt")}\"",
                        Error_Message = $"\"\"",
                        Error_Data = $"\"\"",
                        IQ_User_Number = $"\"{ConfigurationManager.AppSettings.Get("IQ User Number")}\"",
                        IQ_Company_Number = $"\"{ConfigurationManager.AppSettings.Get("IQ Company Number")}\""
                    };
                    string resultsFileName = Path.GetFileName(xmlPath) + "Results.txt";
                    using (StreamWriter sw = new StreamWriter(Path.Combine(exportsSucceededDir, resultsFileName), false))
                    {
                        sw.WriteLine((string)resultsData.ToString());
                    }
                }
            }
        }
    }
}
