/*
 * Adds a new class record: the form binds into Class, and the POST handler redisplays the page on
 * invalid input. Otherwise it stamps the creation time in UTC and saves through the database
 * context before redirecting.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System;
using System.Threading.Tasks;
using CBT_Application.Data;
using CBT_Application.Models;

namespace CBT_Application.Pages.Classes
{
    public class CreateModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        [BindProperty]
        public Class Class { get; set; } = new Class();

        public CreateModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public void OnGet()
        {
        }

        public async Task<IActionResult> OnPostAsync()
        {
            if (!ModelState.IsValid)
            {
                return Page();
            }

            Class.CreatedAt = DateTime.UtcNow;  // Set CreatedAt to the current date

            _dbContext.Classes.Add(Class);
            // Add only starts tracking the entity; the row is written to the database at this
            // call.
            await _dbContext.SaveChangesAsync();

            return RedirectToPage("/Classes");  // Redirect to the classes list after creation
        }
    }
}
