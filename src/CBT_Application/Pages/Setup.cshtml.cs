/*
 * Drives first-run setup in two steps: upload a license file, then create the first admin account.
 * GET picks the step from the first School row and from whether any user exists, and it redirects
 * to login once both steps are done; reason=expired forces the license step with an expired
 * message. An upload passes the file bytes to LicenseService for activation and then copies the
 * licensed computer limit onto the school. Creating the admin needs an active school and no
 * existing users; the handler then assigns the Admin role and saves the school name.
 */
using CBT_Application.Data;
using CBT_Application.Models;
using CBT_Application.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Threading.Tasks;

namespace CBT_Application.Pages
{
    public class SetupModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;
        private readonly UserManager<IdentityUser> _userManager;
        private readonly RoleManager<IdentityRole> _roleManager;
        private readonly LicenseService _licenseService;

        [BindProperty]
        public string AdminEmail { get; set; } = string.Empty;
        [BindProperty]
        public string AdminPassword { get; set; } = string.Empty;
        [BindProperty]
        public string SchoolName { get; set; } = string.Empty;

        public SetupModel(
            ApplicationDbContext dbContext,
            UserManager<IdentityUser> userManager,
            RoleManager<IdentityRole> roleManager,
            LicenseService licenseService)
        {
            _dbContext = dbContext;
            _userManager = userManager;
            _roleManager = roleManager;
            _licenseService = licenseService;
        }

        [BindProperty]
        public IFormFile LicenseFile { get; set; }

        public string ErrorMessage { get; set; }
        public string SuccessMessage { get; set; }
        public bool IsLicenseValid { get; set; }
        public bool IsLicenseActivated { get; set; }
        public bool IsExpired { get; set; }
        public LicenseService.LicenseInfoDto LicenseInfo { get; set; }

        /// <summary>
        /// Order matters: the expired case is checked first so that an installation already set up
        /// can still reach the upload step, before the fully-set-up redirect would send it to
        /// login.
        /// </summary>
        public async Task<IActionResult> OnGetAsync(string reason = null)
        {
            var school = await _dbContext.Schools.FirstOrDefaultAsync();
            var anyUser = await _dbContext.Users.AnyAsync();

            // If reason=expired, always show the setup page with expired message
            if (reason == "expired")
            {
                // For an expired license the school row, if there is one, still supplies the
                // license details shown, but the license is marked invalid.
                IsExpired = true;
                ErrorMessage = "Your license has expired. Please upload a new license file to continue using the application.";

                // Still load license info for display
                if (school != null)
                {
                    LicenseInfo = await _licenseService.GetLicenseInfoAsync();
                    IsLicenseActivated = true;
                    IsLicenseValid = false;
                }
                return Page();
            }

            // If fully set up and not expired, go to login
            if (school != null && school.IsActive && anyUser)
            {
                return RedirectToPage("/Login");
            }

            // If license is active but no admin exists, show admin creation step
            if (school != null && school.IsActive)
            {
                // Reaching here means the license is active but no user exists yet, so the admin
                // step is shown with the school name prefilled.
                IsLicenseActivated = true;
                IsLicenseValid = true;
                LicenseInfo = await _licenseService.GetLicenseInfoAsync();
                SchoolName = school.SchoolName ?? "";
            }

            return Page();
        }

        public async Task<IActionResult> OnPostUploadLicenseAsync()
        {
            if (LicenseFile == null || LicenseFile.Length == 0)
            {
                ErrorMessage = "Please select a license file.";
                return Page();
            }

            // Verify filename is "license.lic"
            if (LicenseFile.FileName != "license.lic")
            {
                // The name check is an exact, case-sensitive match, so a file named 'License.lic'
                // is rejected.
                ErrorMessage = "The file must be named 'license.lic'.";
                return Page();
            }

            // The whole upload is buffered in memory and handed to the license service as a byte
            // array.
            using var stream = new MemoryStream();
            await LicenseFile.CopyToAsync(stream);
            var fileBytes = stream.ToArray();

            var (success, error) = await _licenseService.ActivateOfflineAsync(fileBytes);
            if (success)
            {
                // Reload license info and update school
                LicenseInfo = await _licenseService.GetLicenseInfoAsync();
                var school = await _dbContext.Schools.FirstOrDefaultAsync();
                if (school != null && LicenseInfo != null)
                {
                    // The school row is tracked by the context, so setting MaxComputers and saving
                    // stores the licensed computer count; with no school row nothing is stored
                    // here.
                    school.MaxComputers = LicenseInfo.MaxComputers;
                    await _dbContext.SaveChangesAsync();
                }

                IsExpired = false; // Clear expired flag after successful update
                IsLicenseActivated = true;
                IsLicenseValid = true;
                SuccessMessage = "License activated successfully! The application is now active.";
                ErrorMessage = null;
            }
            else
            {
                // On failure the service's error text is shown unchanged and both license flags
                // are cleared.
                ErrorMessage = error;
                IsLicenseActivated = false;
                IsLicenseValid = false;
            }

            return Page();
        }

        public async Task<IActionResult> OnPostCreateAdminAsync()
        {
            if (string.IsNullOrWhiteSpace(SchoolName) ||
                string.IsNullOrWhiteSpace(AdminEmail) ||
                string.IsNullOrWhiteSpace(AdminPassword))
            {
                ErrorMessage = "All fields are required.";
                return Page();
            }

            var school = await _dbContext.Schools.FirstOrDefaultAsync();
            if (school == null || !school.IsActive)
            {
                ErrorMessage = "License must be activated before creating an admin account.";
                return Page();
            }

            // Any existing user, not only an admin, closes this step, so this handler only ever
            // creates the first account.
            if (await _dbContext.Users.AnyAsync())
            {
                ErrorMessage = "An admin account already exists. Please sign in.";
                return Page();
            }

            // UserName is set to the email so that LoginModel, which signs in with the email as
            // the user name, can find this account.
            var adminUser = new IdentityUser { UserName = AdminEmail, Email = AdminEmail };
            var result = await _userManager.CreateAsync(adminUser, AdminPassword);
            if (!result.Succeeded)
            {
                ErrorMessage = "Failed to create admin: " + string.Join(", ", result.Errors.Select(e => e.Description));
                return Page();
            }

            // Create roles
            var roleExists = await _roleManager.RoleExistsAsync("Admin");
            // The Admin role is created on demand so that AddToRoleAsync has a role to attach the
            // user to.
            if (!roleExists)
                await _roleManager.CreateAsync(new IdentityRole("Admin"));

            await _userManager.AddToRoleAsync(adminUser, "Admin");

            // Update school name
            school.SchoolName = SchoolName;
            // The school name is saved only after the user is created; a failed user creation
            // returns early and leaves the school unchanged.
            await _dbContext.SaveChangesAsync();

            return RedirectToPage("/Login");
        }
    }
}
