/*
 * Covers the edge cases the jobs rely on: a refused IQ call, a repeated page, bad auth settings,
 * the invoice date filter, a bad Invoice Days value, a log file that can't be opened, a rejected
 * order and the negative stock override. Tests that check the program's exit code or its startup
 * logging run it as a child process through RunProcess. The rest call Main directly and read the
 * captured console.
 */
using System;
using System.Configuration;
using System.IO;
using Xunit;

namespace TeltaVio.Tests
{
    // The rules and error paths that the jobs rest on
    public class RuleTests
    {
        private readonly TestRun run = new TestRun();

        [Fact]
        public void RefusedCallIsLoggedAndTheExportStillFinishes()
        {
            // The stand-in company has no Debtor_Attributes.json
            Assert.Equal(0, run.Run("customers"));

            // The job still returns 0 and Exporter, given no rows, writes an empty file.
            Assert.Contains("Error calling DLL API method \"IQ_API_Request_Debtor_Attributes\": No data file", run.Output.ToString());
            Assert.Equal("", File.ReadAllText(run.CsvPath("Customers")));
        }

        [Fact]
        public void RepeatedPageEndsPaging()
        {
            // Record 100 repeats record 0, as when IQ ignores the offset
            run.Data("Stock_ContractPricing", TestRun.Records(300, i => new { stock_code = $"S{i % 100}" }));
            run.Run("dealsbygroup");

            Assert.Contains("Paging for DealsByGroup appears stuck", run.Output.ToString());
            // Only the first page's 100 rows are kept; the repeated page is dropped.
            Assert.Equal(100, run.Csv("DealsByGroup").Count);

            // The pages before the repeat still stand in the export
            run.Data("Debtor_Attributes", TestRun.Records(300, i => new { debtor_account = $"D{i % 100}" }));
            run.Run("customers");

            Assert.Contains("Paging for Customers appears stuck", run.Output.ToString());
            Assert.Equal(100, run.Csv("Customers").Count);

            run.Data("Promotion", TestRun.Records(300, i => new { description = $"P{i % 100}", promo_items = new[] { new { item_code = "S1" } } }));
            run.Run("promotions");
            // Promotions get the same check, one row per promotion with one item each.
            Assert.Equal(100, run.Csv("Promotions").Count);
        }

        [Fact]
        public void AuthElementsCheckTheSettings()
        {
            // Each bad value is fixed before the next is set, so every Run reaches the next check.
            // Each exception must name its setting.
            run.Set("IQ Terminal Number", "one");
            Assert.Contains("IQ Terminal Number", Assert.Throws<ConfigurationErrorsException>(() => run.Run("customers")).Message);

            run.Set("IQ Terminal Number", "1");
            run.Set("IQ User Number", "7a");
            Assert.Contains("IQ User Number", Assert.Throws<ConfigurationErrorsException>(() => run.Run("customers")).Message);

            run.Set("IQ User Number", "7");
            run.Set("IQ Partner Passphrase", " ");
            // A passphrase of only whitespace is refused too.
            Assert.Contains("IQ Partner Passphrase", Assert.Throws<ConfigurationErrorsException>(() => run.Run("customers")).Message);
        }

        [Fact]
        public void InvoiceFilterIsSentWhenFilterInvoicesIsTrue()
        {
            run.Data("Document_Invoice", new object[0]);
            run.Set("Filter Invoices", "true");
            run.Set("Invoice Days", "7");
            run.Run("invoices");

            // The filter date is today minus Invoice Days, in yyyy-MM-dd form. For example, 7 days
            // before the 10th of a month gives the 3rd.
            string fromDate = DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd");
            Assert.Contains($"\"Filter_Type\":\"EAPIFilter_Text\",\"Text_Filter\":\"INVDATE > '{fromDate}'\"", run.Output.ToString());
        }

        [Fact]
        public void BadInvoiceDaysExitsTheProgram()
        {
            run.Set("Filter Invoices", "true");
            run.Set("Invoice Days", "a week");
            // Runs in its own process, since the test expects the whole program's exit code of 1
            // and its output.
            var (exitCode, output) = run.RunProcess("invoices");

            Assert.Equal(1, exitCode);
            Assert.Contains("Error: Invalid number of invoice days.", output);
        }

        [Fact]
        public void UnopenableLogFileLeavesTheProgramLoggingToTheConsole()
        {
            run.Data("Debtor_Attributes", new object[0]);
            run.Set("Log To File", "true");
            // The missing folder is never created, so opening the log fails. The job is still
            // expected to finish and log to the console.
            run.Set("Log File", Path.Combine(run.Base, "missing", "BackEnd.log"));
            var (exitCode, output) = run.RunProcess("customers");

            Assert.Equal(0, exitCode);
            Assert.Contains("Couldn't open log file", output);
            Assert.Contains("[Exporter] Wrote 0 rows", output);
        }

        [Fact]
        public void RefusedSubmitWritesTheErrorsToTheResultsFile()
        {
            run.Stock(("HAM100", 5));
            // Nine HAM100 against five on hand gives line code 1, negative stock. GLUE01, which is
            // absent from stock, gives line code 6.
            run.Document("SO-1002.xml", ("HAM100", 9), ("GLUE01", 1));
            run.Run("orders");

            string results = run.Results("FailedOrderImports", "SO-1002.xml");
            // The results file is expected to hold the whole request's code 2 note, each line
            // error and the IQ User Number setting.
            Assert.Contains("Follow_Up_Text = \"Telrenix order #1002 failed to import into IQ Retail.\"", results);
            Assert.Contains("Error_Message = \"IQ Error Code: 2 - Document rejected: see the line errors.\"", results);
            Assert.Contains("\nLine Error Code: 1 - Negative stock - Details: Stock item HAM100", results);
            Assert.Contains("\nLine Error Code: 6 - Stock item not found - Details: Stock item GLUE01 not found", results);
            Assert.Contains("IQ_User_Number = \"7\"", results);
        }

        [Fact]
        public void NegativeStockOverrideLetsOrdersAndQuotesThrough()
        {
            run.Stock(("HAM100", 5));
            // With the override on, the same nine-against-five shortfall passes for both the order
            // and the quote.
            run.Set("Override negative stock", "true");
            run.Document("SO-1003.xml", ("HAM100", 9));
            run.Document("QU-2003.xml", ("HAM100", 9));
            run.Run("orders");
            run.Run("quotes");

            Assert.Contains("successfully imported", run.Results("SuccessfulOrderImports", "SO-1003.xml"));
            Assert.Contains("successfully imported", run.Results("SuccessfulQuoteImports", "QU-2003.xml"));
        }
    }
}
