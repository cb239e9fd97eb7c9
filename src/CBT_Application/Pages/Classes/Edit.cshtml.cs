/*
 * Edits an existing class. GET loads it by id into the bound Class for the form. POST validates
 * the posted values, reloads the stored record by the posted Class.Id and copies only the name and
 * description onto it before saving. Missing or unknown ids yield 404.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using CBT_Application.Data;
using CBT_Application.Models;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages.Classes
{
    public class EditModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        [BindProperty]
        public Class Class { get; set; } = new Class();

        public EditModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<IActionResult> OnGetAsync(int? id)
        {
            if (id == null)
            {
                return NotFound();
            }

            var classToEdit = await _dbContext.Classes.FirstOrDefaultAsync(c => c.Id == id);

            if (classToEdit == null)
            {
                return NotFound();
            }

            Class = classToEdit;

            return Page();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            if (!ModelState.IsValid)
            {
                return Page();
            }

            // Class.Id comes from the posted form, so the form must carry the id. If it names no
            // stored row, the handler returns 404.
            var classToUpdate = await _dbContext.Classes.FirstOrDefaultAsync(c => c.Id == Class.Id);

            if (classToUpdate == null)
            {
                return NotFound();
            }

            // Copying selected fields onto the tracked entity leaves CreatedAt and other stored
            // fields untouched. Change tracking picks up the new values, so no Update call is
            // needed.
            classToUpdate.ClassName = Class.ClassName;
            classToUpdate.Description = Class.Description;

            await _dbContext.SaveChangesAsync();
            return RedirectToPage("/Classes");  // Redirect to the classes list after editing
        }
    }
}
