/*
 * Checks start-up, licensing, first-admin setup, scoring and finalizing, each test on a fresh
 * TestApp. The HTTP tests go through Browser clients, each taken as one device, and read status
 * codes, redirect locations and page text. The service tests resolve LicenseService or
 * ExamScoringService through Use, and change rows directly through Db to set up cases that no page
 * can reach. Licensing comes first in every flow: pages are refused or redirected until
 * LicenseAsync has activated a school, and the seed and attempts are built after that.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using CBT_Application.Models;
using CBT_Application.Services;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Tests;

public class BuildTests
{
    [Fact]
    public async Task Starts_over_a_fresh_database_and_serves_setup_and_login()
    {
        // A fresh database has no school yet, but setup and login must still be served, since they
        // are how a licence gets loaded and a user signs in.
        using var app = new TestApp();
        var client = app.Browser();

        Assert.Contains("license.lic", await client.HtmlAsync("/Setup"));
        Assert.Contains("Staff sign in", await client.HtmlAsync("/Login"));
    }

    [Fact]
    public async Task The_licence_gate_refuses_until_an_active_school_exists()
    {
        using var app = new TestApp();
        var client = app.Browser();

        // Any other page, here Privacy, gets a plain 403 with a fixed text while no active school
        // exists.
        var refused = await client.GetAsync("/Privacy");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal("License not active.", await refused.Content.ReadAsStringAsync());

        await app.LicenseAsync();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Privacy")).StatusCode);
    }

    [Fact]
    public async Task An_expired_licence_sends_every_page_to_setup()
    {
        using var app = new TestApp();
        // days: -1 gives a licence that has already expired.
        await app.LicenseAsync(days: -1);

        var response = await app.Browser().GetAsync("/Privacy");

        // The redirect is read from the Location header rather than followed; the setup page it
        // points to then explains why.
        Assert.Equal("/Setup?reason=expired", response.Headers.Location?.OriginalString);
        Assert.Contains("Your license has expired", await app.Browser().HtmlAsync("/Setup?reason=expired"));
    }

    [Fact]
    public async Task A_new_device_past_the_licensed_count_is_refused_and_a_known_one_is_served()
    {
        using var app = new TestApp();
        // With a single licensed device, the first browser to ask takes the slot.
        await app.LicenseAsync(maxComputers: 1);
        var first = app.Browser();
        Assert.Equal(HttpStatusCode.OK, (await first.GetAsync("/Privacy")).StatusCode);

        // A second browser counts as a new device and is refused with the licensed count in the
        // text, while the first is still served.
        var second = await app.Browser().GetAsync("/Privacy");

        Assert.Equal(HttpStatusCode.Forbidden, second.StatusCode);
        Assert.Equal("License Limit Reached (1 devices allowed).", await second.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await first.GetAsync("/Privacy")).StatusCode);
    }

    [Fact]
    public async Task Setup_refuses_a_wrongly_named_file_and_one_signed_with_another_key()
    {
        using var app = new TestApp();
        // A key pair made here is unrelated to the key the app checks against, so a licence file
        // it signs is well formed but must fail the signature check.
        using var rsa = RSA.Create(2048);
        var forged = Encoding.UTF8.GetBytes(LicenseService.GenerateLicenseFile(rsa.ToXmlString(true), 500, DateTime.UtcNow.AddYears(5)));
        var client = app.Browser();

        // The name is checked before the signature: the same bytes are refused for their name
        // first, and only under the right name for the signature.
        var misnamed = await client.UploadAsync("/Setup?handler=UploadLicense", "LicenseFile", "school.lic", forged);
        Assert.Contains("The file must be named 'license.lic'.", await misnamed.TextAsync());

        var wrongKey = await client.UploadAsync("/Setup?handler=UploadLicense", "LicenseFile", "license.lic", forged);
        Assert.Contains("Invalid signature", await wrongKey.TextAsync());
        // Neither refusal may activate a school.
        Assert.False(await app.Db(db => db.Schools.AnyAsync(s => s.IsActive)));
    }

    [Fact]
    public async Task The_first_admin_is_created_on_an_active_licence_then_signs_in_and_reaches_the_landing_page()
    {
        using var app = new TestApp();
        await app.LicenseAsync();
        var client = app.Browser();

        // Empty email and password are refused before anything is created.
        var empty = await client.FormAsync("/Setup?handler=CreateAdmin", ("SchoolName", "Green Valley College"), ("AdminEmail", ""), ("AdminPassword", ""));
        Assert.Contains("All fields are required.", await empty.TextAsync());

        var created = await client.FormAsync("/Setup?handler=CreateAdmin",
            ("SchoolName", "Green Valley College"), ("AdminEmail", "head@gvc.school"), ("AdminPassword", "Head#2026"));
        Assert.Equal("/Login", created.Headers.Location?.OriginalString);

        // A wrong password gets the general message, which does not say which field was wrong.
        var wrong = await client.FormAsync("/Login", ("Email", "head@gvc.school"), ("Password", "nope"));
        Assert.Contains("Invalid email or password.", await wrong.TextAsync());
        var signedIn = await client.FormAsync("/Login", ("Email", "head@gvc.school"), ("Password", "Head#2026"));
        Assert.Equal("/", signedIn.Headers.Location?.OriginalString);
        Assert.Contains("Signed in as head@gvc.school", await client.HtmlAsync("/"));

        var anonymous = app.Browser();
        // A second, signed-out browser posts CreateAdmin directly with an antiforgery token taken
        // from the login page, so the refusal comes from the one-admin rule and not from token
        // checking.
        var again = await anonymous.PostAsync("/Setup?handler=CreateAdmin", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["SchoolName"] = "Other", ["AdminEmail"] = "other@gvc.school", ["AdminPassword"] = "Other#2026",
            ["__RequestVerificationToken"] = await anonymous.TokenAsync("/Login")
        }));
        Assert.Contains("An admin account already exists.", await again.TextAsync());
        // Still one user, and the school name from the first setup is unchanged.
        Assert.Equal((1, "Green Valley College"), (await app.Db(db => db.Users.CountAsync()), await app.Db(db => db.Schools.Select(x => x.SchoolName).SingleAsync())));
    }

    [Fact]
    public async Task Validating_at_start_deactivates_a_licence_when_the_clock_moved_back_more_than_a_week()
    {
        using var app = new TestApp();
        await app.LicenseAsync();

        // Sets the last recorded start the given number of days ahead, so the clock now reads that
        // much earlier than a previous start. It then runs the start-up check and keeps only its
        // success flag.
        async Task<bool> ValidateAfterLastStart(int daysAhead)
        {
            await app.Db(db => db.Schools.ExecuteUpdateAsync(s => s.SetProperty(x => x.LastStartupUtc, DateTime.UtcNow.AddDays(daysAhead))));
            return (await app.Use<(bool, string?), LicenseService>(l => l.ValidateLicenseAsync())).Item1;
        }

        // Six days back is tolerated. Eight is past the limit: the check fails, and it also clears
        // IsActive on the school.
        Assert.True(await ValidateAfterLastStart(6));
        Assert.False(await ValidateAfterLastStart(8));
        Assert.False(await app.Db(db => db.Schools.Select(s => s.IsActive).FirstAsync()));
    }

    [Fact]
    public async Task Scoring_counts_the_latest_answer_matches_keys_loosely_and_counts_only_approved_theory()
    {
        using var app = new TestApp();
        await app.LicenseAsync();
        var seed = await app.SeedAsync();
        // Question 1 is answered with a padded lower-case b, which must still match its key B.
        // Question 2 is answered with A, which is wrong. The attempt also carries a theory answer.
        var attemptId = await app.AttemptAsync(seed, 0, "InProgress", " b ", "A", "light and oxygen");
        await app.Db(async db =>
        {
            // Data from before the unique index: an older and a newer answer to question 2.
            await db.Database.ExecuteSqlRawAsync("DROP INDEX IX_StudentAnswers_AttemptId_QuestionId");
            // Stored after the unique index is dropped, this lower-case c is a second answer to
            // question 2; its higher id makes it the newer one, and it replaces the A for scoring.
            db.StudentAnswers.Add(new StudentAnswer { AttemptId = attemptId, QuestionId = seed.QuestionIds[1], SelectedOption = "c" });
            await db.SaveChangesAsync();
        });

        // Worked result: b matches after trimming and case folding, and the latest answer c to
        // question 2 matches too, so 2 of 2. The theory answer is unapproved, so it scores 0 of 4
        // and counts as 1 pending, among 3 scored questions.
        var pending = await app.Use<ExamScoringService.GradeResult?, ExamScoringService>(s => s.GradeAttemptAsync(attemptId));
        Assert.Equal((2, 2, 0, 4, 1, 3), (pending!.ObjectiveScore, pending.ObjectiveTotal, pending.TheoryScore, pending.TheoryTotal, pending.TheoryPending, pending.QuestionCount));

        // Approving with a final score of 9 on a 4-mark question gives 4, and the pending count
        // drops to 0.
        await app.Db(db => db.StudentAnswers.Where(a => a.AnswerText != null)
            .ExecuteUpdateAsync(s => s.SetProperty(a => a.AiApproved, true).SetProperty(a => a.FinalScore, 9)));
        var approved = await app.Use<ExamScoringService.GradeResult?, ExamScoringService>(s => s.GradeAttemptAsync(attemptId));
        Assert.Equal((4, 0), (approved!.TheoryScore, approved.TheoryPending));
    }

    [Fact]
    public async Task Scoring_gives_unmarked_theory_default_marks_and_leaves_out_passages_and_filtered_types()
    {
        using var app = new TestApp();
        await app.LicenseAsync();
        var seed = await app.SeedAsync();
        // MaxScore 0 on the theory question means it is worth DefaultTheoryMarks.
        await app.Db(db => db.Questions.Where(q => q.QuestionType == "Theory").ExecuteUpdateAsync(s => s.SetProperty(q => q.MaxScore, 0)));

        // GetTotalsAsync takes a loaded exam, so the exam is read inside the same Db call.
        var totals = await app.Db(async db => await app.Use<ExamScoringService.ExamTotals, ExamScoringService>(
            s => s.GetTotalsAsync(db.Exams.Single())));
        // Three scored questions, two objective and one theory, with the theory marks at the
        // default; the passage in the subject is not counted.
        Assert.Equal(new ExamScoringService.ExamTotals(3, 2, 1, ExamScoringService.DefaultTheoryMarks), totals);

        // Filtering the exam to theory drops both objective questions from the totals.
        await app.Db(db => db.Exams.ExecuteUpdateAsync(s => s.SetProperty(e => e.QuestionTypeFilter, "Theory")));
        var theoryOnly = await app.Db(async db => await app.Use<ExamScoringService.ExamTotals, ExamScoringService>(
            s => s.GetTotalsAsync(db.Exams.Single())));
        Assert.Equal(new ExamScoringService.ExamTotals(1, 0, 1, ExamScoringService.DefaultTheoryMarks), theoryOnly);
    }

    [Fact]
    public async Task Finalizing_succeeds_once_and_keeps_the_first_reason()
    {
        using var app = new TestApp();
        await app.LicenseAsync();
        var seed = await app.SeedAsync();
        var attemptId = await app.AttemptAsync(seed, 0, "InProgress", "B", "C");
        var end = DateTime.UtcNow.AddMinutes(-1);

        // The first call passes a reason and an end time a minute back. The second, with another
        // reason, finds the attempt no longer InProgress, so FinalizeAsync updates no row and
        // reports false.
        var first = await app.Use<ExamScoringService.GradeResult?, ExamScoringService>(s => s.GradeAttemptAsync(attemptId, "Manual", end));
        var second = await app.Use<ExamScoringService.GradeResult?, ExamScoringService>(s => s.GradeAttemptAsync(attemptId, "TimeUp"));

        Assert.True(first!.Finalized);
        Assert.False(second!.Finalized);
        var attempt = await app.Db(db => db.ExamAttempts.SingleAsync());
        // Status, reason and scores are all those set by the first call.
        Assert.Equal(("Completed", "Manual", 2, 2, 4), (attempt.Status, attempt.SubmitReason, attempt.Score, attempt.TotalQuestions, attempt.TheoryTotal));
        Assert.Equal(end, attempt.EndTime!.Value, TimeSpan.FromSeconds(1));
    }
}
