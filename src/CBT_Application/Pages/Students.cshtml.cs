/*
 * Lists every student with their class, ordered by registration number. Students whose class was
 * deleted, and who now have a null ClassId, are still included.
 */
using CBT_Application.Data;
using CBT_Application.Models;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages
{
    public class StudentsModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public List<Student> Students { get; set; } = new List<Student>();

        public StudentsModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task OnGetAsync()
        {
            Students = await _dbContext.Students
                .Include(s => s.Class)
                .OrderBy(s => s.RegistrationNumber)
                .ToListAsync();
        }
    }
}
