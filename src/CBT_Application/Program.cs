/*
 * Sets up the web application. It wires up EF Core on SQLite, Identity sign-in with /Login, a
 * separate StudentCookie scheme with /StudentLogin, sessions, Razor Pages, SignalR and the scoped
 * services. At startup it creates the schema if needed and runs the licence check, which only logs
 * a warning when it fails. The middleware order puts session and DeviceLicenseMiddleware before
 * authentication, so the device check runs before the user is identified.
 */
using CBT_Application.Data;
using CBT_Application.Hubs;
using CBT_Application.Middleware;
using CBT_Application.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddDbContext<ApplicationDbContext>(options =>
    options.UseSqlite(builder.Configuration.GetConnectionString("DefaultConnection")));

builder.Services.AddIdentity<IdentityUser, IdentityRole>()
    .AddEntityFrameworkStores<ApplicationDbContext>()
    .AddDefaultTokenProviders();
builder.Services.ConfigureApplicationCookie(options => options.LoginPath = "/Login");
builder.Services.AddAuthentication()
    .AddCookie("StudentCookie", options => options.LoginPath = "/StudentLogin");

builder.Services.AddSession();
// The page models check their own required fields; a non-nullable property is not required by itself.
builder.Services.AddRazorPages()
    .AddMvcOptions(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);
builder.Services.AddSignalR();
builder.Services.AddHttpClient();

builder.Services.AddScoped<ExamScoringService>();
builder.Services.AddScoped<LicenseService>();
builder.Services.AddScoped<AiMarkingService>();
builder.Services.AddScoped<DatabaseBackupService>();
builder.Services.AddScoped<ResultUploadService>();
builder.Services.AddHostedService<ExpiredAttemptSweeper>();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the schema only when the database does not exist yet; it does not
    // change an existing one.
    scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Database.EnsureCreated();

    // Runs on every startup: expiry and clock-moved-back checks.
    var (valid, message) = await scope.ServiceProvider.GetRequiredService<LicenseService>().ValidateLicenseAsync();
    // An invalid licence does not stop startup; the program still runs after the warning.
    if (!valid)
        app.Logger.LogWarning("Licence: {Message}", message);
}

app.UseStaticFiles();
app.UseRouting();
app.UseSession();
app.UseMiddleware<DeviceLicenseMiddleware>();
app.UseAuthentication();
app.UseAuthorization();

app.MapRazorPages();
app.MapHub<MonitorHub>("/monitorHub");

app.Run();
