/*
 * Keeps one school license on the first School row the database returns. ActivateOfflineAsync
 * reads a JSON file that holds a payload string and a base64 signature. It checks the signature
 * with the embedded RSA public key (SHA-256, PKCS#1), then writes the payload's computer limit and
 * expiry onto the school, creating a placeholder row if none exists. ValidateLicenseAsync accepts
 * the license only if the row is active and unexpired and the clock has not moved back more than
 * seven days since LastStartupUtc; on success it refreshes that timestamp. GenerateLicenseFile
 * builds the file format that ActivateOfflineAsync reads, signing the same JSON text that is later
 * verified.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CBT_Application.Data;
using CBT_Application.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CBT_Application.Services
{
    public class LicenseService
    {
        private readonly ApplicationDbContext _dbContext;
        private readonly ILogger<LicenseService> _logger;

        /// <summary>
        /// VENDOR PUBLIC KEY — keep this in sync with the private key you use
        /// to generate license files.
        /// </summary>
        private const string PublicKey = @"<RSAKeyValue>
<Modulus>ndk8SxTlBwI2LgxZmbpcjq0oUdcZEcZF+ZVl3k7dk7BPcQaTuWyF29C7EnpGCoGOEOatnAsngpPEJnMuqlcXpNGm4MRFaMI/X/3R0usC4IehaQ0BQCSGGl2SGq8/tTcgoKObDxzMrmJ28O0QFeHx/11HvxgaYT+eBZ02y2G5vVDk0wqL0W9FKkTXFvefroeW4Mc1916xq6M5qmRLe47i6ExlfNSLqKg3SFoKraWHdFCtjxfKldipxLU2/2E4T31DHjf+wp1UfgI80hrmxoIOb6g0y6RCy5aGYA/t5Lsjv9xe1LRnP+AwPhgWq+deI0uC5kW/qre1AUk613WiY5CR4Q==</Modulus>
<Exponent>AQAB</Exponent>
</RSAKeyValue>";

        public LicenseService(ApplicationDbContext dbContext, ILogger<LicenseService> logger)
        {
            _dbContext = dbContext;
            _logger = logger;
        }

        #region Offline License

        /// <summary>
        /// Activates a license using an offline .lic file (no internet required).
        /// The file must be signed by the vendor's private key.
        /// </summary>
        public async Task<(bool success, string message)> ActivateOfflineAsync(byte[] fileContent)
        {
            try
            {
                // Malformed JSON makes Deserialize throw. The outer catch turns that into an
                // "Error: ..." result rather than letting it propagate.
                string json = Encoding.UTF8.GetString(fileContent);
                var licenseFile = JsonSerializer.Deserialize<LicenseFile>(json);
                if (licenseFile == null)
                    return (false, "Invalid license file format.");

                // Verify signature
                byte[] payloadBytes = Encoding.UTF8.GetBytes(licenseFile.Payload);
                // Invalid base64 throws a FormatException, which also ends up as an "Error: ..."
                // result.
                byte[] signatureBytes = Convert.FromBase64String(licenseFile.Signature);

                using (RSA rsa = RSA.Create())
                {
                    rsa.FromXmlString(PublicKey);
                    // The signature covers the exact UTF-8 bytes of the payload string. Any change
                    // to that text, even whitespace, makes this false.
                    bool valid = rsa.VerifyData(
                        payloadBytes,
                        signatureBytes,
                        HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);

                    if (!valid)
                        return (false, "Invalid signature – file has been tampered with.");
                }

                // Parse payload
                var payload = JsonSerializer.Deserialize<LicensePayload>(licenseFile.Payload);
                // The payload is parsed only after the signature passes. A payload of the JSON
                // literal null yields null here.
                if (payload == null)
                    return (false, "Invalid payload.");

                // Update or create School record
                var school = await _dbContext.Schools.FirstOrDefaultAsync();
                if (school == null)
                {
                    // The placeholder starts inactive with zero computers. It is saved once, then
                    // overwritten by the license values and saved again below.
                    school = new School
                    {
                        SchoolName = "School Name",
                        IsActive = false,
                        MaxComputers = 0,
                        LicenseExpiryDate = DateTime.UtcNow
                    };
                    _dbContext.Schools.Add(school);
                    await _dbContext.SaveChangesAsync();
                }

                school.MaxComputers = payload.MaxComputers;
                school.LicenseExpiryDate = payload.ExpiryDate;
                school.IsActive = true;
                // Resetting LastStartupUtc gives the clock-rollback check in ValidateLicenseAsync
                // a fresh starting point.
                school.LastStartupUtc = DateTime.UtcNow;
                await _dbContext.SaveChangesAsync();

                _logger.LogInformation("License activated. Max: {Max}, Expiry: {Expiry}",
                    payload.MaxComputers, payload.ExpiryDate);

                return (true, "License activated successfully!");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Offline activation failed.");
                // The exception message is passed back to the caller as part of the result text.
                return (false, $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Validates the current school license (runs on every startup).
        /// </summary>
        public async Task<(bool valid, string? message)> ValidateLicenseAsync()
        {
            var school = await _dbContext.Schools.FirstOrDefaultAsync();
            if (school == null)
                return (false, "School record not found.");

            if (!school.IsActive)
                return (false, "License is not active.");

            // An expiry exactly equal to the current UTC time already counts as expired.
            if (school.LicenseExpiryDate <= DateTime.UtcNow)
                return (false, "License has expired.");

            // Anti-tampering: if clock moved back more than 7 days
            if (school.LastStartupUtc.HasValue)
            {
                var diff = DateTime.UtcNow - school.LastStartupUtc.Value;
                // Only backward clock moves are checked. For example, if the last start was on day
                // 10 and the clock now reads day 5, diff is -5 days, the check passes, and the
                // heartbeat moves back to day 5. If the clock then reads day 2 (8 days back), the
                // license is deactivated.
                if (diff < TimeSpan.Zero) // clock moved backwards
                {
                    var absDiff = -diff;
                    if (absDiff > TimeSpan.FromDays(7))
                    {
                        school.IsActive = false;
                        // The deactivation is persisted, so every later call fails at the IsActive
                        // check until ActivateOfflineAsync sets it true again.
                        await _dbContext.SaveChangesAsync();
                        return (false, "System time tampering detected – license deactivated.");
                    }
                }
            }

            // Update heartbeat
            school.LastStartupUtc = DateTime.UtcNow;
            // Every successful validation writes to the database so the next rollback check
            // compares against this run.
            await _dbContext.SaveChangesAsync();

            return (true, null);
        }

        /// <summary>
        /// Returns (IsActive, MaxComputers, ExpiryDate) for display.
        /// </summary>
        public async Task<LicenseInfoDto> GetLicenseInfoAsync()
        {
            var school = await _dbContext.Schools.FirstOrDefaultAsync();
            // With no school row, only IsActive is set and the other fields keep their defaults.
            if (school == null)
                return new LicenseInfoDto { IsActive = false };

            return new LicenseInfoDto
            {
                IsActive = school.IsActive,
                MaxComputers = school.MaxComputers,
                ExpiryDate = school.LicenseExpiryDate,
                DaysRemaining = (int)(school.LicenseExpiryDate - DateTime.UtcNow).TotalDays
            };
        }

        #endregion

        #region Public Models

        public class LicenseInfoDto
        {
            public bool IsActive { get; set; }
            public int MaxComputers { get; set; }
            public DateTime ExpiryDate { get; set; }
            public int DaysRemaining { get; set; }
        }

        #endregion

        #region Static Helper for Admin Panel

        /// <summary>
        /// (OFFLINE LICENSE GENERATOR)
        /// Run this in a separate admin tool with your private key to create .lic files.
        /// </summary>
        public static string GenerateLicenseFile(string privateKeyXml, int maxComputers, DateTime expiryDate)
        {
            var payload = new LicensePayload
            {
                MaxComputers = maxComputers,
                ExpiryDate = expiryDate
            };

            // The payload is serialized once, and this same string is both signed and stored. That
            // keeps the verified bytes identical to the signed bytes.
            string json = JsonSerializer.Serialize(payload);
            byte[] payloadBytes = Encoding.UTF8.GetBytes(json);

            using (RSA rsa = RSA.Create())
            {
                rsa.FromXmlString(privateKeyXml);
                byte[] signature = rsa.SignData(
                    payloadBytes,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);

                string signatureBase64 = Convert.ToBase64String(signature);

                var licenseFile = new LicenseFile
                {
                    Payload = json,
                    Signature = signatureBase64
                };

                // Indentation applies only to the outer wrapper. The payload stays an escaped
                // string, so its signature is unaffected.
                return JsonSerializer.Serialize(licenseFile, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
            }
        }

        // Internal classes for license file format
        private class LicenseFile
        {
            /// <summary>
            /// Payload holds raw JSON text rather than an object, so verification can hash it byte
            /// for byte.
            /// </summary>
            public string Payload { get; set; } = string.Empty;
            public string Signature { get; set; } = string.Empty;
        }

        private class LicensePayload
        {
            public int MaxComputers { get; set; }
            /// <summary>
            /// ValidateLicenseAsync compares this value against DateTime.UtcNow.
            /// </summary>
            public DateTime ExpiryDate { get; set; }
        }

        #endregion
    }
}
