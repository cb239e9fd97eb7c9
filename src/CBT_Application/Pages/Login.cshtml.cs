/*
 * Handles the login form post: the bound Email and Password are checked for presence, then passed
 * to Identity's password sign-in, and the page either redirects to /Index or re-renders with
 * ErrorMessage set.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Identity;
using System.Security.Claims;
using CBT_Application.Data;
using CBT_Application.Models;
using CBT_Application.Services;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages
{
    public class LoginModel : PageModel
    {
        private readonly SignInManager<IdentityUser> _signInManager;
        [BindProperty]
        public string Email { get; set; } = string.Empty;
        [BindProperty]
        public string Password { get; set; } = string.Empty;

        public LoginModel(SignInManager<IdentityUser> signInManager)
        {
            _signInManager = signInManager;
        }

        public string ErrorMessage { get; set; }

        public async Task<IActionResult> OnPostAsync()
        {
            if (string.IsNullOrEmpty(Email) || string.IsNullOrEmpty(Password))
            {
                ErrorMessage = "Email and password are required.";
                return Page();
            }

            // Email is passed as the user name, which matches accounts whose UserName equals their
            // email, as SetupModel creates them; false, false gives a session-only cookie and does
            // not count failures toward lockout.
            var result = await _signInManager.PasswordSignInAsync(Email, Password, false, false);
            if (result.Succeeded)
            {
                return RedirectToPage("/Index");
            }

            ErrorMessage = "Invalid email or password.";
            return Page();
        }
    }
}
