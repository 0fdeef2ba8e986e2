/*
 * Saves and loads a LoanFileData as indented JSON text, writing enum values as names and matching
 * property names regardless of case on read. Both methods share one options instance, so files
 * written by Save read back through Load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LoanReconciliationPayoffPro
{
    public static class JsonStorage
    {
        private static readonly JsonSerializerOptions Options = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public static void Save(string path, LoanFileData data)
        {
            var json = JsonSerializer.Serialize(data, Options);
            File.WriteAllText(path, json);
        }

        public static LoanFileData Load(string path)
        {
            var json = File.ReadAllText(path);
            var data = JsonSerializer.Deserialize<LoanFileData>(json, Options)
                       ?? throw new InvalidOperationException("The loan file could not be read.");

            // A file whose JSON lacks the transaction list, or sets it to null, still yields an
            // empty list, so callers can iterate it without a null check.
            data.Transactions ??= new List<LoanTransaction>();
            return data;
        }
    }
}
