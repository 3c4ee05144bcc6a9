/*
 * Runs each job through Program.Main against a company directory seeded with one JSON file of
 * records per IQ request function. It then reads back the CSV the job wrote and checks row counts,
 * column names and values. Per the Debtors comment, 150 records make two pages, so counts above
 * 100 span several pages, and assertions on the last records check that later pages reached the
 * file. Array and nested fields are expected to come out flattened into numbered or lifted
 * columns.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace TeltaVio.Tests
{
    // One test per job, run as the program's start runs it, against the stand-in company
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets fresh directories
        /// and settings.
        /// </summary>
        private readonly TestRun run = new TestRun();

        // 150 debtors, two pages; debtors 3 and 149 have additional addresses
        private void Debtors()
        {
            // Records are numbered 0 to 149, so debtor i becomes CSV row i. D149 is the only
            // debtor with extra addresses on the second page.
            run.Data("Debtor_Attributes", TestRun.Records(150, i => new
            {
                debtor_account = $"D{i:000}",
                postal_address_details = new[] { $"PO Box {i}", "", "Bellville", "Cape Town", "7535" },
                delivery_address_details = new[] { "5 Main Road", "Unit 3", "Bellville", "Cape Town", "7530" },
                telephone_numbers = new[] { "021 555 0101", "082 555 0101" },
                additional_addresses = i == 3 || i == 149 ? new[] { new { address_1 = $"Depot {i}" } } : new object[0]
            }));
        }

        [Fact]
        public void CustomersExportsEveryPageSanitized()
        {
            Debtors();
            // Secrets past the log's 800-character preview, or holding a quote, are still redacted
            run.Set("IQ User Password", "pa\"ssTAIL");
            // 780 K's plus TAIL make a 784-character passphrase.
            run.Set("IQ Partner Passphrase", new string('K', 780) + "TAIL");
            Assert.Equal(0, run.Run("customers"));
            // Both secrets end in TAIL, so its absence shows neither the quoted password nor the
            // passphrase's end reached the output; the next check covers the passphrase's start.
            Assert.DoesNotContain("TAIL", run.Output.ToString());
            Assert.DoesNotContain("KKK", run.Output.ToString());

            var rows = run.Csv("Customers");
            Assert.Equal(150, rows.Count);
            // Expects the five-part postal array split into postal_address_1 to 4 plus
            // postal_post_code, right after debtor_account, in the order Exporter first sees the
            // keys.
            Assert.StartsWith("debtor_account,postal_address_1,postal_address_2,postal_address_3,postal_address_4,postal_post_code,delivery_address_1,",
                File.ReadLines(run.CsvPath("Customers")).First());
            Assert.Equal("PO Box 149", rows[149]["postal_address_1"]);
            // The fifth delivery element, 7530, lands in delivery_post_code; the second phone
            // number lands in telephone_number_2.
            Assert.Equal("7530", rows[0]["delivery_post_code"]);
            Assert.Equal("082 555 0101", rows[0]["telephone_number_2"]);
            // A nested array is written by Exporter's CsvValue as compact JSON.
            Assert.Equal("[{\"address_1\":\"Depot 149\"}]", rows[149]["additional_addresses"]);
        }

        [Fact]
        public void ContactsExportsTheAdditionalAddressesOfAllDebtors()
        {
            Debtors();
            Assert.Equal(0, run.Run("contacts"));

            var rows = run.Csv("Contacts");
            // Expects one row per additional address, carrying its debtor's account, and only for
            // the two debtors that have any, including D149 from the second page.
            Assert.Equal(new[] { "D003", "D149" }, rows.Select(r => r["debtor_account"]));
            Assert.Equal("Depot 149", rows[1]["address_1"]);
        }

        [Fact]
        public void StockExportsSellPricesByIndex()
        {
            // Only record 120 has a second sell price, so the header still gains sell_price2
            // columns and every other row leaves them empty.
            run.Data("Stock_Attributes", TestRun.Records(150, i => new
            {
                stock_code = $"S{i}",
                onhand = i,
                sell_prices = i == 120
                    ? new[] { new { index = 1, inclusive = 11.5, exclusive = 10.0 }, new { index = 2, inclusive = 23.0, exclusive = 20.0 } }
                    : new[] { new { index = 1, inclusive = 11.5, exclusive = 10.0 } }
            }));
            Assert.Equal(0, run.Run("stock"));

            var rows = run.Csv("Stock");
            Assert.Equal(150, rows.Count);
            Assert.Equal("11.5", rows[0]["sell_price1_inclusive"]);
            // The double 20.0 is expected as the text 20.
            Assert.Equal("20", rows[120]["sell_price2_exclusive"]);
            Assert.Equal("", rows[0]["sell_price2_exclusive"]);
        }

        [Fact]
        public void DepartmentsExportsEveryPageSanitized()
        {
            // Departments are checked on the last record, 149, so the split phone column must come
            // from the second page.
            run.Data("Stock_MajorDepartment_Attributes", TestRun.Records(150, i => new
            {
                department_number = i,
                telephone_numbers = new[] { $"021 {i}", "" }
            }));
            Assert.Equal(0, run.Run("departments"));

            var rows = run.Csv("StockDepartments");
            Assert.Equal(150, rows.Count);
            Assert.Equal("021 149", rows[149]["telephone_number_1"]);
        }

        [Fact]
        public void PricelistsExportsARowPerItemWithItsList()
        {
            // 101 lists leave a single list, number 100, alone on the second page. Each list has
            // one item with two prices.
            run.Data("Debtor_Price_List", TestRun.Records(101, i => new
            {
                price_list = new { price_list_number = i, description = $"List {i}", is_inclusive = false },
                items = new[]
                {
                    new
                    {
                        stock_code = "HAM100",
                        prices = new[]
                        {
                            new { start_date = "2026-01-01", end_date = "2026-06-30", amount = 120, discount = 0 },
                            new { start_date = "2026-07-01", end_date = "2026-12-31", amount = 125, discount = 5 }
                        }
                    }
                }
            }));
            Assert.Equal(0, run.Run("pricelists"));

            var rows = run.Csv("PriceLists");
            Assert.Equal(101, rows.Count);
            Assert.Equal("100", rows[100]["price_list_number"]);
            Assert.Equal("List 100", rows[100]["description"]);
            // Prices are expected as price1_ and price2_ columns numbered by position, beside the
            // list's own fields lifted out of price_list.
            Assert.Equal("125", rows[100]["price2_amount"]);
            Assert.Equal("2026-07-01", rows[100]["price2_start_date"]);
        }

        [Fact]
        public void DealsByGroupExportsEveryPage()
        {
            // Flat records with no arrays are expected to pass through unchanged, 150 rows over
            // two pages.
            run.Data("Stock_ContractPricing", TestRun.Records(150, i => new { debtor_group = "TRADE", stock_code = $"S{i}", price = i }));
            Assert.Equal(0, run.Run("dealsbygroup"));

            var rows = run.Csv("DealsByGroup");
            Assert.Equal(150, rows.Count);
            Assert.Equal("S149", rows[149]["stock_code"]);
        }

        [Fact]
        public void DealsByDebtorExportsAllItemizedRecords()
        {
            // Either spelling of the itemized list is read
            run.Data("Stock_ContractPricing_Itemized", TestRun.Records(250, i => i % 2 == 0
                ? new { Stock_Contract_Price_Debtor_Product = new[] { new { debtor_account = $"D{i}", price = i } } }
                : (object)new { stock_contract_price_debtor_product = new[] { new { debtor_account = $"D{i}", price = i } } }));
            Assert.Equal(0, run.Run("dealsbydebtor"));

            var rows = run.Csv("DealsByDebtor");
            // 250 records make three pages, and the order D0 to D249 must survive whichever
            // spelling each record uses.
            Assert.Equal(Enumerable.Range(0, 250).Select(i => $"D{i}"), rows.Select(r => r["debtor_account"]));
        }

        [Fact]
        public void PromotionsExportsARowPerPromotedItem()
        {
            // Odd promotions carry their buy count as quantity_buy
            run.Data("Promotion", TestRun.Records(101, i => i % 2 == 0
                ? new { description = $"Promotion {i}", buy_quantity = 2, promo_items = new[] { new { item_code = $"S{i}", price = 9.5 } } }
                : (object)new { description = $"Promotion {i}", quantity_buy = 3, promo_items = new[] { new { item_code = $"S{i}", price = 9.5 } } }));
            Assert.Equal(0, run.Run("promotions"));

            var rows = run.Csv("Promotions");
            Assert.Equal(101, rows.Count);
            Assert.Equal("S100", rows[100]["item_code"]);
            Assert.Equal("Promotion 100", rows[100]["description"]);
            // The even record's buy_quantity and the odd record's quantity_buy are both expected
            // under one buy_quantity column.
            Assert.Equal("2", rows[0]["buy_quantity"]);
            Assert.Equal("3", rows[1]["buy_quantity"]);
        }

        [Fact]
        public void InvoicesExportsARowPerLine()
        {
            run.Data("Document_Invoice", new object[]
            {
                new
                {
                    document = new { invoice_date = "2026-12-02", debtor_account = "ACME01", document_number = "INV1" },
                    items = new[] { new { stock_code = "HAM100", quantity = 2 }, new { stock_code = "NAIL50", quantity = 1 } }
                },
                new { document = new { invoice_date = "2026-12-03", debtor_account = "BETA02", document_number = "INV2" }, items = new object[0] }
            });
            Assert.Equal(0, run.Run("invoices"));

            var rows = run.Csv("Invoices");
            // Expects one row per invoice line with the document's fields copied onto it, so INV2,
            // which has no lines, gives no row.
            Assert.Equal(new[] { "HAM100", "NAIL50" }, rows.Select(r => r["stock_code"]));
            Assert.Equal("INV1", rows[1]["document_number"]);
            Assert.Equal("2026-12-02", rows[1]["invoice_date"]);
        }

        [Fact]
        public void SalesOrdersExportsARowPerLine()
        {
            run.Data("Document_Sales_Order", new object[]
            {
                new
                {
                    // order_date sits inside order_information and is expected as a top-level
                    // order_date column.
                    document = new { order_information = new { order_date = "2026-12-10" }, debtor_account = "ACME01", order_number = "SO-1" },
                    items = new[] { new { stock_code = "SAW300", quantity = 1 }, new { stock_code = "HAM100", quantity = 4 } }
                }
            });
            Assert.Equal(0, run.Run("salesorders"));

            var rows = run.Csv("SalesOrders");
            Assert.Equal(new[] { "SAW300", "HAM100" }, rows.Select(r => r["stock_code"]));
            Assert.Equal("2026-12-10", rows[1]["order_date"]);
            Assert.Equal("SO-1", rows[1]["order_number"]);
        }

        [Fact]
        public void SqlExportsTheStatementsRows()
        {
            // A single statement string creates, fills and queries a table; the NULL text comes
            // out empty through CsvValue.
            Assert.Equal(0, run.Run("sql", "CREATE TABLE notes(id, text); INSERT INTO notes VALUES (1, 'hello'), (2, NULL); SELECT * FROM notes"));

            var rows = run.Csv("GenericSQL");
            Assert.Equal(new[] { "1", "2" }, rows.Select(r => r["id"]));
            Assert.Equal("hello", rows[0]["text"]);
            Assert.Equal("", rows[1]["text"]);
        }

        [Fact]
        public void OrdersSubmitsAGoodOrder()
        {
            // Five on hand and two ordered keep the order within stock.
            run.Stock(("HAM100", 5));
            run.Document("SO-1001.xml", ("HAM100", 2));
            // A malformed file is put aside and blocks no other order
            File.WriteAllText(Path.Combine(run.Base, "Exports", "SO-1000.xml"), "<Sales_Order>");
            Assert.Equal(0, run.Run("orders"));
            // The unclosed XML is moved to FailedOrderImports, while the good file still goes
            // through.
            Assert.True(File.Exists(Path.Combine(run.Base, "Exports", "FailedOrderImports", "SO-1000.xml")));

            // The number in the success text, 1001, is the digits of the file name SO-1001.xml.
            Assert.Contains("Telrenix order #1001 successfully imported", run.Results("SuccessfulOrderImports", "SO-1001.xml"));
            // The submitted document is expected to carry the Cashier Number setting, 1.
            Assert.Contains("<Cashier_Number>1</Cashier_Number>", File.ReadAllText(Path.Combine(run.Company, "Submitted_Sales_Order.xml")));
        }

        [Fact]
        public void QuotesSubmitsAGoodQuote()
        {
            run.Stock(("HAM100", 5));
            run.Document("QU-2001.xml", ("HAM100", 2));
            File.WriteAllText(Path.Combine(run.Base, "Exports", "QU-2000.xml"), "<Sales_Order>");
            // The quote path mirrors the order path, with Quote folders and Submitted_Quote.xml.
            Assert.Equal(0, run.Run("quotes"));
            Assert.True(File.Exists(Path.Combine(run.Base, "Exports", "FailedQuoteImports", "QU-2000.xml")));

            Assert.Contains("Telrenix quote #2001 successfully imported", run.Results("SuccessfulQuoteImports", "QU-2001.xml"));
            Assert.True(File.Exists(Path.Combine(run.Company, "Submitted_Quote.xml")));
        }
    }
}
