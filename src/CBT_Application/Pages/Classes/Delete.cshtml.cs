/*
 * Deletes a class in two steps. GET loads the record by id and shows it for confirmation. POST
 * looks it up again by the id in the request, removes it and saves before redirecting to the
 * classes list. Either handler returns 404 when the id is missing or matches no row.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using CBT_Application.Data;
using CBT_Application.Models;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages.Classes
{
    public class DeleteModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        [BindProperty]
        public Class Class { get; set; } = new Class();

        public DeleteModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<IActionResult> OnGetAsync(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }

            var classToDelete = await _dbContext.Classes.FirstOrDefaultAsync(c => c.Id == id);

            if (classToDelete == null)
            {
                return NotFound();
            }

            Class = classToDelete;

            return Page();
        }

        public async Task<IActionResult> OnPostAsync(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }

            // The record is reloaded here rather than taken from the bound Class, so deletion
            // depends only on the id passed to the request.
            var classToDelete = await _dbContext.Classes.FirstOrDefaultAsync(c => c.Id == id);

            if (classToDelete == null)
            {
                return NotFound();
            }

            _dbContext.Classes.Remove(classToDelete);
            await _dbContext.SaveChangesAsync();

            return RedirectToPage("/Classes");
        }
    }
}
