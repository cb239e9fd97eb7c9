/*
 * Shows a question with its subject and class for confirmation on GET. On POST it deletes the
 * question row, and any image file named by its ImagePath, then returns to the question list.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using CBT_Application.Data;
using CBT_Application.Models;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages.Questions
{
    public class DeleteModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public DeleteModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        [BindProperty]
        public Question Question { get; set; } = new Question();

        public async Task<IActionResult> OnGetAsync(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }

            // Subject and its Class are loaded together so the confirmation page can show both.
            var question = await _dbContext.Questions
                .Include(q => q.Subject).ThenInclude(s => s!.Class)
                .FirstOrDefaultAsync(q => q.Id == id);

            if (question == null)
            {
                return NotFound();
            }

            Question = question;
            return Page();
        }

        /// <summary>
        /// The id parameter, not the bound Question property, selects the row. The row is read
        /// again, so an unknown id returns 404.
        /// </summary>
        public async Task<IActionResult> OnPostAsync(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }

            var question = await _dbContext.Questions.FirstOrDefaultAsync(q => q.Id == id);
            if (question == null)
            {
                return NotFound();
            }

            // Delete associated image
            if (!string.IsNullOrEmpty(question.ImagePath))
            {
                // Stripping the leading slash from a path such as /uploads/questions/Q_1.png keeps
                // Path.Combine from treating it as rooted. A file that no longer exists is
                // skipped.
                var imagePath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", question.ImagePath.TrimStart('/'));
                if (System.IO.File.Exists(imagePath))
                {
                    System.IO.File.Delete(imagePath);
                }
            }

            _dbContext.Questions.Remove(question);
            await _dbContext.SaveChangesAsync();

            return RedirectToPage("/Questions");
        }
    }
}
