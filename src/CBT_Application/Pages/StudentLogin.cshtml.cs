/*
 * Signs students in under the StudentCookie scheme. The registration number is trimmed and
 * upper-cased before the lookup, so it only matches numbers stored in upper case. The password is
 * checked against the stored BCrypt hash. On success the cookie carries a StudentId claim, the
 * full name and the Student role, which the student pages read.
 */
using System.Security.Claims;
using CBT_Application.Data;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages
{
    /// <summary>Students sign in with their registration number and password (the "StudentCookie" scheme).</summary>
    public class StudentLoginModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public StudentLoginModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        [BindProperty]
        public string RegistrationNumber { get; set; } = string.Empty;
        [BindProperty]
        public string Password { get; set; } = string.Empty;

        public string? ErrorMessage { get; set; }

        public void OnGet()
        {
        }

        public async Task<IActionResult> OnPostAsync()
        {
            // The password is only checked for being empty and is never trimmed, so spaces in it
            // count.
            if (string.IsNullOrWhiteSpace(RegistrationNumber) || string.IsNullOrEmpty(Password))
            {
                ErrorMessage = "Registration number and password are required.";
                return Page();
            }

            var registrationNumber = RegistrationNumber.Trim().ToUpperInvariant();
            var student = await _dbContext.Students.AsNoTracking()
                .FirstOrDefaultAsync(s => s.RegistrationNumber == registrationNumber);

            // An unknown number, a student without a hash and a wrong password all get the same
            // message, so a failure does not reveal which part was wrong.
            if (student?.Password == null || !BCrypt.Net.BCrypt.Verify(Password, student.Password))
            {
                ErrorMessage = "Invalid registration number or password.";
                return Page();
            }

            var identity = new ClaimsIdentity(new[]
            {
                new Claim("StudentId", student.Id.ToString()),
                new Claim(ClaimTypes.Name, student.FullName),
                new Claim(ClaimTypes.Role, "Student")
            }, "StudentCookie");

            await HttpContext.SignInAsync("StudentCookie", new ClaimsPrincipal(identity));
            return RedirectToPage("/StudentDashboard");
        }
    }
}
