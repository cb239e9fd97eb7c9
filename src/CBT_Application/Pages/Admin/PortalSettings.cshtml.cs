/*
 * Admin-only page that reads and edits the portal URL and API key stored on the first School row.
 * GET copies the stored values into the bound fields. POST loads that same row again, overwrites
 * both values with what was posted and saves.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using CBT_Application.Data;

namespace CBT_Application.Pages.Admin
{
    [Authorize(Roles = "Admin")]
    public class PortalSettingsModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public PortalSettingsModel(ApplicationDbContext dbContext) => _dbContext = dbContext;

        [BindProperty] public string PortalUrl { get; set; } = string.Empty;
        [BindProperty] public string ApiKey { get; set; } = string.Empty;
        public string Message { get; set; }
        public bool IsSuccess { get; set; }

        public async Task OnGetAsync()
        {
            // Null stored values show as empty strings. With no school row, both fields keep their
            // empty defaults.
            var school = await _dbContext.Schools.FirstOrDefaultAsync();
            if (school != null)
            {
                PortalUrl = school.PortalUrl ?? "";
                ApiKey = school.ApiKey ?? "";
            }
        }

        public async Task<IActionResult> OnPostAsync()
        {
            var school = await _dbContext.Schools.FirstOrDefaultAsync();
            // With no school row nothing is saved and the page reports a failure.
            if (school == null)
            {
                Message = "School record not found.";
                IsSuccess = false;
                return Page();
            }

            // Posted values are stored as they arrive, so an empty field replaces the stored
            // value.
            school.PortalUrl = PortalUrl;
            school.ApiKey = ApiKey;
            await _dbContext.SaveChangesAsync();

            Message = "Portal settings saved successfully!";
            IsSuccess = true;
            return Page();
        }
    }
}
