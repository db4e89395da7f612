/*
 * Turns an object graph into indented JSON for audit records, replacing each property marked with
 * SensitiveDataAttribute by a salted SHA-256 hex digest. ToHashedJson passes the object to
 * HashObject, which walks it recursively. Primitives, enums, strings, decimals, DateTime and Guid
 * pass through unchanged. Enumerables become lists of walked items, and any other object becomes a
 * dictionary of its public readable instance properties. Sensitive values go through
 * ComputeSaltedHash and BytesToHex instead of being walked.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace DorbeRex.Search.DataAccess.AuditLogging
{
    public static class AuditSanitizer
    {
        /// <summary>
        /// Prepended to every sensitive value before hashing, so equal inputs give equal digests
        /// and records can still be matched without showing the value.
        /// </summary>
        private static readonly string _salt = "<SALT_PLACEHOLDER>";

        public static string ToHashedJson(object obj)
        {
            if (obj == null)
                return null;

            var sanitized = HashObject(obj);
            return JsonConvert.SerializeObject(sanitized, Formatting.Indented);
        }

        private static object HashObject(object obj)
        {
            if (obj == null)
                return null;

            var type = obj.GetType();

            // Leaf values are returned as they are, so a plain string property stays readable
            // unless it carries the attribute.
            if (type.IsPrimitive || type.IsEnum || obj is string || obj is decimal || obj is DateTime || obj is Guid)
                return obj;

            if (obj is IEnumerable enumerable && !(obj is string))
                return enumerable.Cast<object>().Select(item => HashObject(item)).ToList();

            var dict = new Dictionary<string, object>();

            foreach (var prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!prop.CanRead)
                    continue;

                var hasSensitiveAttr = prop.GetCustomAttributes(typeof(SensitiveDataAttribute), true).Any();

                object value;
                try
                {
                    value = prop.GetValue(obj);
                }
                catch
                {
                    // A getter that throws leaves this marker text in place of aborting the whole
                    // serialization; if the property is sensitive, the marker is hashed like any
                    // other value.
                    value = "***EXCEPTION***";
                }

                if (hasSensitiveAttr)
                {
                    // A sensitive value is hashed from its ToString text, so a marked nested
                    // object is not walked. A null value stays null rather than hashing an empty
                    // input.
                    dict[prop.Name] = value != null ? ComputeSaltedHash(value.ToString()) : null;
                }
                else
                {
                    dict[prop.Name] = HashObject(value);
                }
            }

            return dict;
        }

        private static string ComputeSaltedHash(string input)
        {
            string saltedInput = _salt + input;
            using (SHA256 sha256 = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(saltedInput);
                var hash = sha256.ComputeHash(bytes);
                return BytesToHex(hash);
            }
        }

        private static string BytesToHex(byte[] bytes)
        {
            // Each byte becomes two lowercase hex digits, so the 32-byte SHA-256 digest gives 64
            // characters; for example, byte 10 becomes "0a".
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
                sb.AppendFormat("{0:x2}", b);
            return sb.ToString();
        }
    }
}
