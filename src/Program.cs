/*
 * Runs the one job that the first command-line argument names and turns the outcome into an exit
 * code: 0 once a known job returns, 1 after logging the usage line. Invoices, sales orders and SQL
 * results come back from a single DllAPI call and go to Exporter as one final page. The other jobs
 * are left to an Importer or DllAPI method.
 */
namespace TeltaVio
{
    // The start: runs the one job that the first argument names.
    class Program
    {
        public static int Main(string[] args)
        {
            DllAPI api = new DllAPI(false);

            // With no arguments this switches on null, which no case matches, so the usage line is
            // logged.
            switch (args.Length > 0 ? args[0] : null)
            {
                case "orders":
                    Importer.ImportAllOrders(api);
                    break;
                case "quotes":
                    Importer.ImportAllQuotes(api);
                    break;
                case "customers":
                    api.RequestDebtorAttributes();
                    break;
                case "contacts":
                    api.RequestContacts();
                    break;
                case "stock":
                    api.RequestStockAttributes();
                    break;
                case "departments":
                    api.RequestStockDepartments();
                    break;
                case "pricelists":
                    api.RequestPricelists();
                    break;
                case "dealsbygroup":
                    api.RequestContractPricing();
                    break;
                case "dealsbydebtor":
                    api.RequestContractPricingItemized();
                    break;
                case "promotions":
                    api.RequestPromotions();
                    break;
                case "invoices":
                    // True as isLastPage makes Exporter write Imports/Invoices.csv within this
                    // call; a null result gives an empty file.
                    Exporter.ExportLargeData(api.RequestInvoices(), "Invoices", true);
                    break;
                case "salesorders":
                    Exporter.ExportLargeData(api.RequestSalesOrders(), "SalesOrders", true);
                    break;
                // The guard sends a bare sql, without its statement, to the usage line instead of
                // reading args[1].
                case "sql" when args.Length > 1:
                    Exporter.ExportLargeData(api.RequestGenericSQL(args[1]), "GenericSQL", true);
                    break;
                default:
                    Logger.instance.Log("Usage: BackEnd <job>, where <job> is one of: orders, quotes, customers, contacts, stock, departments, pricelists, dealsbygroup, dealsbydebtor, promotions, invoices, salesorders, sql \"<statement>\"");
                    return 1;
            }
            return 0;
        }
    }
}
