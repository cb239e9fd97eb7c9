/*
 * Razor page model that loads every Class row from the database, sorted by ClassName, into the
 * Classes list for the page to render.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using CBT_Application.Data;
using CBT_Application.Models;

namespace CBT_Application.Pages
{
    public class ClassesModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public List<Class> Classes { get; set; } = new List<Class>();

        public ClassesModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Display all classes/forms
        /// </summary>
        public async Task OnGetAsync()
        {
            // Runs on each GET. An empty table leaves Classes as an empty list.
            Classes = await _dbContext.Classes
                .OrderBy(c => c.ClassName)
                .ToListAsync();
        }
    }
}
