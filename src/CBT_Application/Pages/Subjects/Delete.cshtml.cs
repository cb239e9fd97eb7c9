/*
 * Razor page model that confirms and then deletes one subject. The GET handler loads the subject
 * with its class for the confirmation page, and the POST handler looks it up again by id, removes
 * it and redirects to the subjects page. Both handlers return NotFound when the id is missing or
 * matches no row.
 */
using CBT_Application.Data;
using CBT_Application.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages.Subjects
{
    public class DeleteModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public DeleteModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        [BindProperty]
        public CBT_Application.Models.Subject Subject { get; set; } = new CBT_Application.Models.Subject();

        public async Task<IActionResult> OnGetAsync(int? id)
        {
            if (!id.HasValue)
            {
                return NotFound();
            }

            // Include loads the related Class so the confirmation page can show the subject's
            // class as well.
            var subject = await _dbContext.Subjects
                .Include(s => s.Class)
                .FirstOrDefaultAsync(s => s.Id == id);

            if (subject == null)
            {
                return NotFound();
            }

            Subject = subject;
            return Page();
        }

        public async Task<IActionResult> OnPostAsync(int? id)
        {
            if (!id.HasValue)
            {
                return NotFound();
            }

            // The POST looks the row up again from the route id and does not include Class,
            // because only the entity itself is needed for removal.
            var subject = await _dbContext.Subjects.FirstOrDefaultAsync(s => s.Id == id);
            if (subject == null)
            {
                return NotFound();
            }

            _dbContext.Subjects.Remove(subject);
            await _dbContext.SaveChangesAsync();

            return RedirectToPage("/Subjects");
        }
    }
}
