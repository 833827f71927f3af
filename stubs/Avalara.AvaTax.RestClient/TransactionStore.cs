// Local stand-in for the tax service's .NET client (Avalara.AvaTax.RestClient), computing in-process.
// Recorded transactions, kept in memory per process, keyed by company code, transaction code and type.
// When the environment variable AVATAX_STUB_STORE names a file, the store is also kept there as JSON
// (re-read when the file changes), so a restart or another process sees the same transactions.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Avalara.AvaTax.RestClient
{
    /// <summary>
    /// Stands in for the transactions the tax service would record on its own servers, keeping them
    /// in this process instead. Find and Put both hold the lock and reload the file first, so each
    /// sees what another process wrote. Put then writes the file back. Both hand out or keep only
    /// JSON round-trip copies, so callers never share objects with the store. Missing ids are
    /// numbered on from the highest id seen.
    /// </summary>
    internal static class TransactionStore
    {
        static readonly object Gate = new object();
        static readonly JsonSerializerSettings FileSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter() }
        };
        static Dictionary<string, OriginalApiRequestResponseModel> _docs = new Dictionary<string, OriginalApiRequestResponseModel>();
        static DateTime _loadedStamp = DateTime.MinValue;
        static long _lastId;

        static string FilePath { get { return Environment.GetEnvironmentVariable("AVATAX_STUB_STORE"); } }

        static string Key(string companyCode, string code, DocumentType type)
        {
            return (companyCode ?? "").Trim().ToUpperInvariant() + "|" + (code ?? "").Trim() + "|" + type;
        }

        static T Clone<T>(T value)
        {
            return value == null ? value : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, FileSettings), FileSettings);
        }

        static void Reload()
        {
            string path = FilePath;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            DateTime stamp = File.GetLastWriteTimeUtc(path);
            if (stamp == _loadedStamp) return;
            var loaded = JsonConvert.DeserializeObject<Dictionary<string, OriginalApiRequestResponseModel>>(File.ReadAllText(path), FileSettings);
            _docs = loaded ?? new Dictionary<string, OriginalApiRequestResponseModel>();
            _lastId = Math.Max(_lastId, _docs.Values.Select(d => d.response.id ?? 0).DefaultIfEmpty(0).Max());
            _loadedStamp = stamp;
        }

        static void Save()
        {
            string path = FilePath;
            if (string.IsNullOrEmpty(path)) return;
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(_docs, Formatting.Indented, FileSettings));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            _loadedStamp = File.GetLastWriteTimeUtc(path);
        }

        /// <summary>A recorded transaction; a null or Any type matches SalesInvoice first, then ReturnInvoice.</summary>
        internal static OriginalApiRequestResponseModel Find(string companyCode, string code, DocumentType? type)
        {
            lock (Gate)
            {
                Reload();
                var types = type.HasValue && type.Value != DocumentType.Any
                    ? new[] { type.Value } : new[] { DocumentType.SalesInvoice, DocumentType.ReturnInvoice };
                foreach (DocumentType t in types)
                {
                    OriginalApiRequestResponseModel found;
                    if (_docs.TryGetValue(Key(companyCode, code, t), out found)) return Clone(found);
                }
                return null;
            }
        }

        /// <summary>Records (or replaces) a transaction; version 0 means a fresh create (version 1).</summary>
        internal static void Put(CreateTransactionModel request, TransactionModel response, int version,
            AdjustmentReason? reason, string description)
        {
            lock (Gate)
            {
                Reload();
                if (!response.id.HasValue) response.id = ++_lastId;
                if (version > 0)
                {
                    response.version = version;
                    response.adjustmentReason = reason;
                    response.adjustmentDescription = description;
                }
                _docs[Key(response.companyCode, response.code, response.type ?? DocumentType.SalesInvoice)] =
                    new OriginalApiRequestResponseModel { request = Clone(request), response = Clone(response) };
                Save();
            }
        }
    }
}
