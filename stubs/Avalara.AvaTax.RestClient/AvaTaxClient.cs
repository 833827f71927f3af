// Local stand-in for the tax service's .NET client (Avalara.AvaTax.RestClient), computing in-process.
// The client: credentials, Ping, address resolution, and transaction create/adjust/look-up/audit.
// Nothing here opens a connection; tax comes from TaxTables, recorded documents from TransactionStore.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Avalara.AvaTax.RestClient
{
    public class AvaTaxClient
    {
        private readonly string _appName, _appVersion, _machineName;
        private readonly AvaTaxEnvironment _environment;
        private string _userName, _secret, _authType;
        private int _accountId;

        /// <summary>The proxy argument is accepted and ignored (callers pass null).</summary>
        public AvaTaxClient(string appName, string appVersion, string machineName, AvaTaxEnvironment environment, IWebProxy proxy = null)
        {
            _appName = appName;
            _appVersion = appVersion;
            _machineName = machineName;
            _environment = environment;
        }

        public AvaTaxClient WithSecurity(string username, string password)
        {
            _authType = "UsernameToken";
            _userName = username;
            _secret = password;
            _accountId = 0;
            return this;
        }

        public AvaTaxClient WithSecurity(int accountId, string licenseKey)
        {
            _authType = "AccountIdLicenseKey";
            _accountId = accountId;
            _secret = licenseKey;
            _userName = null;
            return this;
        }

        private bool Authenticated
        {
            get
            {
                // Any non-blank credentials count as authenticated in this stub, unlike the real
                // client, whose credentials are checked by the service.
                if (_authType == "UsernameToken") return !string.IsNullOrWhiteSpace(_userName) && !string.IsNullOrWhiteSpace(_secret);
                if (_authType == "AccountIdLicenseKey") return _accountId != 0 && !string.IsNullOrWhiteSpace(_secret);
                return false;
            }
        }

        private void RequireAuth()
        {
            if (!Authenticated)
                throw AvaTaxError.Make(HttpStatusCode.Unauthorized, "AuthenticationException", "Authentication failed");
        }

        public PingResultModel Ping()
        {
            bool ok = Authenticated;
            // The version text is fixed here, whereas the real client reports the version the
            // service returns.
            return new PingResultModel
            {
                version = "local-stand-in-1.0 (" + _environment + ")",
                authenticated = ok,
                authenticationType = ok ? _authType : "None",
                authenticatedUserName = ok ? _userName : null,
                authenticatedAccountId = ok && _accountId != 0 ? (int?)_accountId : null
            };
        }

        // ---------------- Addresses ----------------

        public AddressResolutionModel ResolveAddress(string line1 = null, string line2 = null, string line3 = null, string city = null,
            string region = null, string postalCode = null, string country = null, TextCase? textCase = null,
            decimal? latitude = null, decimal? longitude = null)
        {
            RequireAuth();
            var result = new AddressResolutionModel
            {
                address = new AddressInfo
                {
                    line1 = line1, line2 = line2, line3 = line3, city = city, region = region,
                    postalCode = postalCode, country = country, latitude = latitude, longitude = longitude
                },
                validatedAddresses = new List<ValidatedAddressInfo>(),
                messages = new List<AvaTaxMessage>()
            };
            TextCase tc = textCase == TextCase.Upper ? TextCase.Upper : TextCase.Mixed;

            // Only US addresses found in the local table resolve here, whereas the real client
            // asks the service.
            ZipEntry e = TaxTables.IsUs(country) ? TaxTables.Find(postalCode, city, region) : null;
            string wantRegion = TaxTables.RegionCode(region);
            if (e == null)
                return Fail(result, "The address could not be found", "The postal code, city and region are not in the address table (US only).", "Address");
            if (wantRegion.Length > 0 && wantRegion != e.Region)
                return Fail(result, "The address could not be found", "Region '" + region + "' does not match postal code " + e.Zip + ".", "Address.Region");
            if (!TaxTables.HasStreet(line1))
                return Fail(result, "An exact street name match could not be found", "The street line needs a house number and a street name.", "Address.Line1");

            result.resolutionQuality = "Street";
            result.validatedAddresses.Add(new ValidatedAddressInfo
            {
                addressType = "StreetOrResidentialAddress",
                line1 = TaxTables.NormalizeLine(line1, tc),
                line2 = TaxTables.NormalizeLine(line2, tc),
                line3 = TaxTables.NormalizeLine(line3, tc),
                city = TaxTables.Case(e.City, tc),
                region = e.Region,
                postalCode = e.Zip,
                country = "US",
                latitude = e.Latitude,
                longitude = e.Longitude
            });
            return result;
        }

        private static AddressResolutionModel Fail(AddressResolutionModel r, string summary, string details, string refersTo)
        {
            r.resolutionQuality = "NotCoded";
            r.messages.Add(new AvaTaxMessage { summary = summary, details = details, refersTo = refersTo, severity = "Error", source = "Avalara.AvaTax.RestClient (local stand-in)" });
            return r;
        }

        // ---------------- Transactions ----------------

        /// <summary>Computes tax; invoice types (SalesInvoice, ReturnInvoice) are recorded, order types are not.</summary>
        public TransactionModel CreateTransaction(string include, CreateTransactionModel model)
        {
            RequireAuth();
            if (model == null)
                throw AvaTaxError.Make(HttpStatusCode.BadRequest, "ValueRequiredError", "The request body is required", "model");
            string code = string.IsNullOrWhiteSpace(model.code) ? Guid.NewGuid().ToString() : model.code.Trim();
            // The include argument is ignored here, whereas the real client sends it to the
            // service to choose which details come back.
            TransactionModel result = TaxCalculator.Compute(model, code, model.type, model.companyCode);
            if (TaxCalculator.IsRecorded(model.type))
                TransactionStore.Put(model, result, 0, null, null);
            return result;
        }

        /// <summary>Replaces a recorded transaction with a recalculation of newTransaction; the code is kept and the version increases.</summary>
        public TransactionModel AdjustTransaction(string companyCode, string transactionCode, DocumentType? documentType, string include, AdjustTransactionModel model)
        {
            RequireAuth();
            OriginalApiRequestResponseModel existing = TransactionStore.Find(companyCode, transactionCode, documentType);
            if (existing == null) throw NotFound(companyCode, transactionCode);
            if (model == null || model.newTransaction == null)
                throw AvaTaxError.Make(HttpStatusCode.BadRequest, "ValueRequiredError", "newTransaction is required to adjust a transaction", "newTransaction");

            CreateTransactionModel req = model.newTransaction;
            DocumentType type = existing.response.type ?? DocumentType.SalesInvoice;
            TransactionModel result = TaxCalculator.Compute(req, existing.response.code, type, existing.response.companyCode);
            if (existing.response.status == DocumentStatus.Committed && req.commit != false) result.status = DocumentStatus.Committed;
            result.id = existing.response.id;
            TransactionStore.Put(req, result, (existing.response.version ?? 1) + 1, model.adjustmentReason, model.adjustmentDescription);
            return result;
        }

        /// <summary>A recorded transaction by company and code (documentType null or Any: any recorded type).</summary>
        public TransactionModel GetTransactionByCode(string companyCode, string transactionCode, DocumentType? documentType = null, string include = null)
        {
            RequireAuth();
            OriginalApiRequestResponseModel found = TransactionStore.Find(companyCode, transactionCode, documentType);
            if (found == null) throw NotFound(companyCode, transactionCode);
            return found.response;
        }

        /// <summary>The last request recorded for a transaction and the result it produced.</summary>
        public AuditTransactionModel AuditTransaction(string companyCode, string transactionCode, DocumentType? documentType = null)
        {
            RequireAuth();
            OriginalApiRequestResponseModel found = TransactionStore.Find(companyCode, transactionCode, documentType);
            if (found == null) throw NotFound(companyCode, transactionCode);
            return new AuditTransactionModel
            {
                companyCode = found.response.companyCode,
                transactionCode = found.response.code,
                serverTimestamp = DateTime.UtcNow,
                original = found
            };
        }

        private static AvaTaxError NotFound(string companyCode, string transactionCode)
        {
            return AvaTaxError.Make(HttpStatusCode.NotFound, "EntityNotFoundError",
                "Transaction not found: company '" + companyCode + "', code '" + transactionCode + "'", "transactionCode");
        }
    }
}
