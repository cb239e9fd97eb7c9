/*
 * Gates every non-excluded request on the school's license and a per-device seat count. It takes a
 * device id from the cookie, header, query string or session, and creates and stores a new one
 * when none is found. It then reads the first School row: a missing or inactive school gets 403,
 * and an expired license redirects to setup. A known device has its heartbeat refreshed and
 * passes. A new device passes only while fewer devices than MaxComputers have a heartbeat in the
 * last two minutes, and is then recorded in ActiveDevices. Session middleware must run earlier,
 * since Session is read and written here.
 */
using CBT_Application.Data;
using CBT_Application.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CBT_Application.Middleware
{
    public class DeviceLicenseMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly Microsoft.Extensions.Logging.ILogger<DeviceLicenseMiddleware> _logger;

        public DeviceLicenseMiddleware(RequestDelegate next, Microsoft.Extensions.Logging.ILogger<DeviceLicenseMiddleware> logger)
        {
            _next = next;
            _logger = logger;
        }

        /// <summary>
        /// Compared against the lowercased path. "/" matches only the root exactly, while the
        /// others match as prefixes, so "/login" also excludes "/login/reset" and "/loginhelp".
        /// </summary>
        private static readonly string[] ExcludedPaths = new[]
        {
            "/", "/login", "/api/heartbeat", "/licensesettings", "/setup"
        };

        public async Task InvokeAsync(HttpContext context, ApplicationDbContext dbContext)
        {
            var path = context.Request.Path.Value?.ToLower() ?? "";

            if (IsExcluded(path))
            {
                await _next(context);
                return;
            }

         
            // The first non-null source wins, in this order; an empty cookie value is not null, so
            // it ends the chain and is then replaced by a new id below.
            string? deviceId = context.Request.Cookies["CBT_DeviceId"]
                            ?? context.Request.Headers["X-Device-ID"].FirstOrDefault()
                            ?? context.Request.Query["deviceId"].FirstOrDefault()
                            ?? context.Session.GetString("CBT_DeviceId");

            if (string.IsNullOrEmpty(deviceId))
            {
                // A request arriving without an id gets a fresh one, which then goes through the
                // new-device seat check further down.
                deviceId = Guid.NewGuid().ToString();

                var options = new CookieOptions
                {
                    HttpOnly = true,
                    Secure = false,
                    SameSite = SameSiteMode.Lax,
                    Expires = DateTime.UtcNow.AddYears(1)
                };

                context.Response.Cookies.Append("CBT_DeviceId", deviceId, options);
                context.Session.SetString("CBT_DeviceId", deviceId);

                _logger.LogInformation("New device registered: {DeviceId}", deviceId);
            }

      
            var school = await dbContext.Schools.FirstOrDefaultAsync();

            if (school == null || !school.IsActive)
            {
                context.Response.StatusCode = 403;
                await context.Response.WriteAsync("License not active.");
                return;
            }

            // Compared with UtcNow, so the stored expiry is treated as a UTC time.
            if (school.LicenseExpiryDate < DateTime.UtcNow)
            {
                _logger.LogWarning("License expired. Expiry: {Expiry}", school.LicenseExpiryDate);
                context.Response.Redirect("/Setup?reason=expired");
                return;
            }

            var existing = await dbContext.ActiveDevices
                .FirstOrDefaultAsync(d => d.DeviceId == deviceId);

            // Known devices pass even when the active count is at or over the limit, so a seat
            // once taken stays usable.
            if (existing != null)
            {
                existing.LastHeartbeat = DateTime.UtcNow;
                await dbContext.SaveChangesAsync();
                await _next(context);
                return;
            }

            // Only heartbeats newer than two minutes count; stale rows remain in the table but
            // free their seat. Example: with MaxComputers 30 and 30 recent heartbeats, a 31st new
            // device is refused, while a device silent for 3 minutes no longer counts.
            int activeCount = await dbContext.ActiveDevices
                .CountAsync(d => d.LastHeartbeat > DateTime.UtcNow.AddMinutes(-2));

            if (activeCount >= school.MaxComputers)
            {
                context.Response.StatusCode = 403;
                await context.Response.WriteAsync($"License Limit Reached ({school.MaxComputers} devices allowed).");
                return;
            }

       
            // A failed insert is only logged and the request still proceeds, so this device is
            // treated as new again on its next request.
            try
            {
                var device = new ActiveDevice
                {
                    DeviceId = deviceId,
                    IpAddress = context.Connection.RemoteIpAddress?.ToString(),
                    LastHeartbeat = DateTime.UtcNow,
                    CreatedAt = DateTime.UtcNow
                };
                dbContext.ActiveDevices.Add(device);
                await dbContext.SaveChangesAsync();
                _logger.LogInformation("Device inserted successfully: {DeviceId}", deviceId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to insert ActiveDevice for {DeviceId}", deviceId);
            }

            await _next(context);
        }

        /// <summary>
        /// The asset checks are substring matches anywhere in the path, so "/admin/js/x" is also
        /// excluded.
        /// </summary>
        private bool IsExcluded(string path) =>
            ExcludedPaths.Any(p => p == "/" ? path == "/" : path.StartsWith(p)) ||
            path.Contains("/css/") ||
            path.Contains("/js/") ||
            path.Contains("/lib/");
    }
}
