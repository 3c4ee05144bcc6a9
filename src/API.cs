using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace TeltaVio
{
	// This class contains the base methods that are common to the API calls within IQ.
	// New instances are made for each endpoint to use. Each class is then in charge of mapping
	// IQ object types with the desired structures.
	abstract partial class API
	{
		/// <summary>
		/// Set once by the constructor and left for subclasses to consult.
		/// </summary>
		protected bool isTesting;

		// Public abstract methods should be form 2 ways: 1) The request + sanitization is together, and 2) if desired,
		// the request and sanitization is separate. This is so just the sanitization logic can be tested against 
		// if desired as well.

		// Requests the debtor attributes from the IQ Endpoint using the API
		public abstract Object RequestDebtorAttributes();

		// Requests the contacts from the IQ Endpoint using the API
		public abstract Object RequestContacts();

		// Requests the stock attributes from the IQ Endpoint using the API
		public abstract Object RequestStockAttributes();

		// Requests the pricelists from the IQ Endpoint using the API
		public abstract Object RequestPricelists();

		// Requests the contract pricing from the IQ Endpoint using the API
		public abstract Object RequestContractPricing();

		// Requests the stock departments from the IQ Endpoint using the API
		public abstract Object RequestStockDepartments();

		// Requests the the itemized contract pricing from the IQ Endpoint using the API
		public abstract Object RequestContractPricingItemized();

		// Requests the promotions from the IQ Endpoint using the API
		public abstract Object RequestPromotions();

		// Requests the a specific SQL statement to be executed from the IQ Endpoint using the API
		public abstract Object RequestGenericSQL(string sql);

		// Requests the invoices from the IQ Endpoint using the API
		public abstract Object RequestInvoices();

		// Requests the sales orders from the IQ Endpoint using the API
		public abstract Object RequestSalesOrders();

		// Requests the submit order using the API
		public abstract List<string> SubmitOrder(XElement order);

		// Requests to submit the quote using the API
		public abstract List<string> SubmitQuote(XElement order);

		// Public constructors should define the isTesting boolean if it's a subclass that cares about it.
		public API(bool isTesting)
		{
			// Subclasses read this flag to choose their behaviour; the base class itself never
			// uses it.
			this.isTesting = isTesting;
		}

		// Return the SHA1 hash of something as an uppercase hex string.
		protected static string SHA1Hash(string input)
		{
			// The hex digits are produced lowercase and then upper-cased, so the result is always
			// 40 uppercase characters, e.g. "abc" hashes to a string starting "A9993E36". Callers
			// comparing against this value must match that case.
			return string.Concat(SHA1.HashData(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2"))).ToUpper();
		}

		// Get the authentication JToken objects  
		protected static JObject GetAuthElements()
		{
			// Read from app.config
			string companyNumber = ConfigurationManager.AppSettings.Get("IQ Company Number");
			// Company number and user password may be null here; only the passphrase and the two
			// numbers are checked below.
			string userPassword = ConfigurationManager.AppSettings.Get("IQ User Password");
			string partnerPassphrase = ConfigurationManager.AppSettings.Get("IQ Partner Passphrase");

			// Parse integers safely
			if (!int.TryParse(ConfigurationManager.AppSettings.Get("IQ Terminal Number"), out int terminalNumber))
				throw new ConfigurationErrorsException("AppSetting 'IQ Terminal Number' must be an integer.");

			// TryParse accepts surrounding whitespace and a sign, so "-1" passes; no range is
			// enforced.
			if (!int.TryParse(ConfigurationManager.AppSettings.Get("IQ User Number"), out int userNumber))
				throw new ConfigurationErrorsException("AppSetting 'IQ User Number' must be an integer.");

			// Partner passphrase is required
			if (string.IsNullOrWhiteSpace(partnerPassphrase))
				throw new ConfigurationErrorsException("AppSetting 'IQ Partner Passphrase' is missing/blank.");

			// The numbers are stored as JSON integers here, while the XML version writes the raw
			// setting text.
			var auth = new JObject()
			{
				["IQ_Company_Number"] = companyNumber,
				["IQ_Terminal_Number"] = terminalNumber,
				["IQ_User_Number"] = userNumber,
				["IQ_User_Password"] = userPassword,
				["IQ_Partner_Passphrase"] = partnerPassphrase
			};

			// Only non-secret values are logged; the password and passphrase are never written,
			// and the passphrase is known to be present because of the check above.
			Logger.instance?.Log($"[Auth] Company={companyNumber}, Terminal={terminalNumber}, UserNo={userNumber}, PartnerPassphrasePresent=true");

			return auth;
		}

		// Get the authentication XML blob. Exact same as the JSON version, just in XML.  
		protected static List<XElement> GetAuthElementsXML()
		{
			// The settings are read without validation, so this block differs from the JSON one in
			// its checks.
			return new List<XElement>()
			{
				new XElement("IQ_Company_Number", ConfigurationManager.AppSettings.Get("IQ Company Number")),
				new XElement("IQ_Terminal_Number", ConfigurationManager.AppSettings.Get("IQ Terminal Number")),
				new XElement("IQ_User_Number", ConfigurationManager.AppSettings.Get("IQ User Number")),
				new XElement("IQ_User_Password", ConfigurationManager.AppSettings.Get("IQ User Password")),
				new XElement("IQ_Partner_Passphrase", ConfigurationManager.AppSettings.Get("IQ Partner Passphrase")),
			};
		}

		// Parses a response JSON, "dynamic" object or "List<object>" into a JArray sanitized to match the Controller Web Service's format
		protected static JArray SanitizeData(dynamic data, Dictionary<string, Func<JToken, List<KeyValuePair<string, JToken>>>> conversions)
		{
			// Sanitize all debtors in a loop
			JArray newData = new JArray();

			// Every element of data must be a JObject; any other token type fails the cast at
			// runtime. An empty input gives an empty JArray.
			foreach (JObject o in data)
			{
				JObject newO = new JObject();

				// Keys are copied in their original order, so a converted field's replacement keys
				// land where the source key was.
				foreach (KeyValuePair<string, JToken> pair in o)
				{
					// If there isn't a conversion for the current field name, just re-add the key and value pair back into the object.
					if (!conversions.ContainsKey(pair.Key))
					{
						// Fields without a conversion keep their original token unchanged.
						newO.Add(pair.Key, pair.Value);
					}
					// If there's a conversion...
					else
					{
						// Call the Func in the Dictionary that's for this property.
						List<KeyValuePair<string, JToken>> conversionResult = conversions.GetValueOrDefault(pair.Key)(pair.Value);
						// A conversion may return several pairs or none; returning none drops the
						// field from the output.
						foreach (KeyValuePair<string, JToken> p in conversionResult)
						{
							// JObject.Add throws if the key already exists, so a conversion must
							// not emit a name that also appears as a plain field on the same
							// record.
							newO.Add(p.Key, p.Value);
						}
					}
				}

				// Output order matches input order, one object per input record.
				newData.Add(newO);
			}

			return newData;
		}


		// Parses a response JSON, "dynamic" object or "List<object>" into a JArray sanitized to match the Controller Web Service's format
		protected dynamic SanitizeDebtors(dynamic rawData)
		{
			// Each address array must hold at least five entries and each phone array at least
			// two; a shorter array makes the indexer throw for the whole batch. Extra entries are
			// ignored.
			var conversions = new Dictionary<string, Func<JToken, List<KeyValuePair<string, JToken>>>>
			{
				{
					"postal_address_details",
					// Converts an array into 5 separate items
					token => new List<KeyValuePair<string, JToken>>()
					{
						new KeyValuePair<string, JToken>("postal_address_1", token[0]),
						new KeyValuePair<string, JToken>("postal_address_2", token[1]),
						new KeyValuePair<string, JToken>("postal_address_3", token[2]),
						new KeyValuePair<string, JToken>("postal_address_4", token[3]),
						new KeyValuePair<string, JToken>("postal_post_code", token[4])
					}
				},
				{
					"delivery_address_details",
					// Converts an array into 5 separate items
					token => new List<KeyValuePair<string, JToken>>()
					{
						new KeyValuePair<string, JToken>("delivery_address_1", token[0]),
						new KeyValuePair<string, JToken>("delivery_address_2", token[1]),
						new KeyValuePair<string, JToken>("delivery_address_3", token[2]),
						new KeyValuePair<string, JToken>("delivery_address_4", token[3]),
						new KeyValuePair<string, JToken>("delivery_post_code", token[4])
					}
				},
				{
					"telephone_numbers",
					// Converts an array into 2 separate items
					token => new List<KeyValuePair<string, JToken>>()
					{
						new KeyValuePair<string, JToken>("telephone_number_1", token[0]),
						new KeyValuePair<string, JToken>("telephone_number_2", token[1])
					}
				}
			};

			return SanitizeData(rawData, conversions);
		}

		// Parses a response JSON, "dynamic" object or "List<object>" into a JArray sanitized to match the Controller Web Service's format
		protected dynamic SanitizeStockDepartment(dynamic rawData)
		{
			// The same field splits as for debtors, so both results share column names; a change
			// to one map should be mirrored in the other.
			var conversions = new Dictionary<string, Func<JToken, List<KeyValuePair<string, JToken>>>>
			{
				{
					"postal_address_details",
					// Converts an array into 5 separate items
					token => new List<KeyValuePair<string, JToken>>()
					{
						new KeyValuePair<string, JToken>("postal_address_1", token[0]),
						new KeyValuePair<string, JToken>("postal_address_2", token[1]),
						new KeyValuePair<string, JToken>("postal_address_3", token[2]),
						new KeyValuePair<string, JToken>("postal_address_4", token[3]),
						new KeyValuePair<string, JToken>("postal_post_code", token[4])
					}
				},
				{
					"delivery_address_details",
					// Converts an array into 5 separate items
					token => new List<KeyValuePair<string, JToken>>()
					{
						new KeyValuePair<string, JToken>("delivery_address_1", token[0]),
						new KeyValuePair<string, JToken>("delivery_address_2", token[1]),
						new KeyValuePair<string, JToken>("delivery_address_3", token[2]),
						new KeyValuePair<string, JToken>("delivery_address_4", token[3]),
						new KeyValuePair<string, JToken>("delivery_post_code", token[4])
					}
				},
				{
					"telephone_numbers",
					// Converts an array into 2 separate items
					token => new List<KeyValuePair<string, JToken>>()
					{
						new KeyValuePair<string, JToken>("telephone_number_1", token[0]),
						new KeyValuePair<string, JToken>("telephone_number_2", token[1])
					}
				}
			};

			return SanitizeData(rawData, conversions);
		}

		// Parses a response JSON, "dynamic" object or "List<object>" into a JArray sanitized to match the Controller Web Service's format
		protected dynamic SanitizeContacts(dynamic rawData)
		{
			// Return this JArray object which will be transformed in the ControllerAPI to what it needs to be.
			var newData = new JArray();

			// Sanitize all items of the main data
			foreach (var item in rawData)
			{
				// Any item that is in the additional_addresses array needs to be added as extra 
				// items in the final sanitized data.
				JArray additionalArray = item.additional_addresses;
				// Records without additional_addresses contribute nothing, and the main record
				// itself is never added, so the output holds only the extra addresses.
				if (additionalArray != null)
				{
					// Each address object is changed in place and added to the result, so the
					// source data also gains the debtor_account field.
					foreach (dynamic addr in additionalArray)
					{
						// Add the "debtor_account" property, which is required by the Controller Web Service.
						addr.Add("debtor_account", item.debtor_account);

						// Then add them to the final sanitized result.
						newData.Add(addr);
					}
				}
			}

			return newData;
		}
	}
}
