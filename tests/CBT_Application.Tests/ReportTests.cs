/*
 * Renders each report page as an admin and checks its text once tags are stripped and spaces
 * collapsed, so table rows read as space-separated cells. Most tests share SatAsync, which builds
 * one exam's results across six students. It drops the unique attempt index so No4 can hold an
 * older and a newer attempt. It also approves every theory answer at 3 marks and regrades all
 * attempts through ExamScoringService, so stored scores include those marks. Reg turns a 1-based
 * student number into the registration number the pages print.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using CBT_Application.Models;
using CBT_Application.Services;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Tests;

public class ReportTests
{
    /// <summary>
    /// Reg(1) is the first seeded student, whereas AttemptAsync takes a 0-based index (0 is No1).
    /// </summary>
    private static string Reg(int i) => $"GVC{DateTime.UtcNow:yy}{i:D3}";

    /// <summary>Six students of one exam (2 objective questions, 4 theory marks): No1 100%, No2 100% with
    /// 3 theory marks, No3 100%, No4 100% then a newer 50% attempt, No5 still sitting, No6 absent.</summary>
    private static async Task<(TestApp App, HttpClient Admin, Seed Seed)> SatAsync()
    {
        var app = new TestApp();
        await app.LicenseAsync();
        var seed = await app.SeedAsync(students: 6);
        // Data from before the unique index: a student with an older and a newer attempt.
        await app.Db(db => db.Database.ExecuteSqlRawAsync("DROP INDEX IX_ExamAttempts_ExamId_StudentId"));
        // No4's 100% attempt is created first. The 50% attempt made later for the same student is
        // then the newer one, which the reports must prefer.
        await app.AttemptAsync(seed, 3, "Completed", "B", "C", reason: "Manual");
        await app.AttemptAsync(seed, 0, "Completed", "B", "C", reason: "Manual");
        // Only No2 types a theory answer, so only No2 gets the 3 theory marks approved below.
        await app.AttemptAsync(seed, 1, "Completed", "B", "C", "light", reason: "Manual");
        await app.AttemptAsync(seed, 2, "Completed", "B", "C", reason: "Violations");
        // Answer A is wrong and C is not given, so No4's newer attempt scores 1 / 2 = 50%.
        await app.AttemptAsync(seed, 3, "Completed", "B", "A", reason: "TimeUp");
        await app.AttemptAsync(seed, 4, "InProgress", "B", null);
        // Approves every text answer at a final score of 3. Only No2 has one, giving No2 3 / 4
        // theory marks.
        await app.Db(db => db.StudentAnswers.Where(a => a.AnswerText != null)
            .ExecuteUpdateAsync(s => s.SetProperty(a => a.AiApproved, true).SetProperty(a => a.FinalScore, 3)));
        // Each attempt is graded again after the approval, so the stored scores reflect the
        // approved theory marks.
        foreach (var id in await app.Db(db => db.ExamAttempts.Select(a => a.Id).ToListAsync()))
            await app.Use<ExamScoringService.GradeResult?, ExamScoringService>(s => s.GradeAttemptAsync(id));
        return (app, await app.AdminAsync(), seed);
    }

    /// <summary>
    /// Replaces each tag with a space and then collapses all runs of whitespace to one space.
    /// </summary>
    private static string Text(string html) => Regex.Replace(Regex.Replace(html, "<[^>]+>", " "), @"\s+", " ");

    [Fact]
    public async Task Every_report_opens_with_nothing_chosen_and_only_for_staff()
    {
        // No seed is made, so each report page opens with nothing to choose.
        using var app = new TestApp();
        await app.LicenseAsync();
        var admin = await app.AdminAsync();

        Assert.Contains("/Reports/ClassSummary", await admin.HtmlAsync("/Reports"));
        foreach (var report in new[] { "Ranking", "Violations", "StudentHistory", "SubjectPerformance", "ClassSummary" })
            Assert.DoesNotContain("<table", await admin.HtmlAsync("/Reports/" + report));
        // A browser without a staff sign-in is sent to /Login.
        Assert.Equal("/Login", (await app.Browser().GetAsync("/Reports/Ranking")).Headers.Location?.AbsolutePath);
    }

    [Fact]
    public async Task Ranking_uses_each_students_latest_attempt_shares_ranks_and_lists_who_did_not_submit()
    {
        var (app, admin, seed) = await SatAsync();
        using var _ = app;

        var html = Text(await admin.HtmlAsync($"/Reports/Ranking?ExamId={seed.ExamId}"));

        Assert.Contains("Green Valley College", html);
        Assert.Contains("Maths test: JSS1, Maths JSS1", html);
        // No2 ties No1 and No3 at 100% but ranks above them on its 3 theory marks.
        Assert.Contains($"1 {Reg(2)} Student No2 2 / 2 100 3 / 4 Manual", html);
        Assert.Contains($"2 {Reg(1)} Student No1 2 / 2 100 0 / 4 Manual", html);
        // No1 and No3 share rank 2 and the next rank is 4, not 3. No4 is ranked on its newer 50%
        // attempt, not its older 100% one.
        Assert.Contains($"2 {Reg(3)} Student No3 2 / 2 100 0 / 4 Violations", html);
        Assert.Contains($"4 {Reg(4)} Student No4 1 / 2 50 0 / 4 TimeUp", html);
        // No5's attempt is still in progress and No6 has none, so neither gets a rank.
        Assert.Contains($"{Reg(5)} Student No5 Still in progress", html);
        Assert.Contains($"{Reg(6)} Student No6 Did not take the exam", html);
    }

    [Fact]
    public async Task Violations_are_counted_by_category_and_auto_submitted_students_marked()
    {
        var (app, admin, seed) = await SatAsync();
        using var _ = app;
        await app.Db(async db =>
        {
            // Maps each attempt id to its student's last name; Of returns the first attempt id
            // found for a name.
            var attempts = await db.ExamAttempts.Include(a => a.Student).ToDictionaryAsync(a => a.Id, a => a.Student.LastName);
            int Of(string name) => attempts.First(a => a.Value == name).Key;
            // Seven violations of different types on No3, including one unknown type.
            foreach (var type in new[] { "TabSwitch", "Minimize", "KeyboardShortcut", "CopyAttempt", "PasteAttempt", "NavigationAttempt", "Unknown" })
                db.Violations.Add(new Violation { AttemptId = Of("No3"), ViolationType = type, Timestamp = DateTime.UtcNow });
            db.Violations.Add(new Violation { AttemptId = Of("No1"), ViolationType = "TabSwitch", Timestamp = DateTime.UtcNow });
            await db.SaveChangesAsync();
        });

        var html = Text(await admin.HtmlAsync($"/Reports/Violations?ExamId={seed.ExamId}"));

        Assert.Contains("2 student(s) with violations.", html);
        // No3's total of 7 is split across the five category columns (2 1 2 1 1). No1's lone
        // TabSwitch shows that TabSwitch falls in the first column. "Yes" marks No3, whose attempt
        // was submitted for Violations.
        Assert.Contains($"{Reg(3)} Student No3 7 2 1 2 1 1 Yes", html);
        Assert.Contains($"{Reg(1)} Student No1 1 1 0 0 0 0 No", html);
    }

    [Fact]
    public async Task Student_history_finds_by_registration_number_or_part_of_a_name()
    {
        var (app, admin, _) = await SatAsync();
        using var __ = app;

        var exact = Text(await admin.HtmlAsync($"/Reports/StudentHistory?SearchTerm={Reg(2)}"));
        Assert.Contains("Maths test Maths JSS1 JSS1 2 / 2 100 3 / 4", exact);
        // The lower-cased registration number still finds the student.
        Assert.Contains("Maths test Maths JSS1 JSS1 2 / 2 100 3 / 4", Text(await admin.HtmlAsync($"/Reports/StudentHistory?SearchTerm={Reg(2).ToLower()}")));
        Assert.Contains("No finished exams found for Student No6", Text(await admin.HtmlAsync("/Reports/StudentHistory?SearchTerm=sTUDENT%20no6")));
        // The underscore matches no one, so it is compared as a literal character and not as a
        // wildcard.
        Assert.Contains("No student found matching '_'.", Text(await admin.HtmlAsync("/Reports/StudentHistory?SearchTerm=_")));
        // More than one match gives a list to choose from instead of a history.
        Assert.Contains("6 students match 'Student'. Choose one below.", Text(await admin.HtmlAsync("/Reports/StudentHistory?SearchTerm=Student")));
        Assert.Contains("No finished exams found for Student No6", Text(await admin.HtmlAsync("/Reports/StudentHistory?SearchTerm=No6")));
        Assert.Contains("No student found matching 'zzz'.", Text(await admin.HtmlAsync("/Reports/StudentHistory?SearchTerm=zzz")));
    }

    [Fact]
    public async Task Subject_performance_averages_every_finished_attempt_and_lists_subjects_without_any()
    {
        var (app, admin, seed) = await SatAsync();
        using var _ = app;
        await app.Db(db => { db.Subjects.Add(new Subject { SubjectName = "Art JSS1", ClassId = seed.ClassId }); return db.SaveChangesAsync(); });

        var html = Text(await admin.HtmlAsync($"/Reports/SubjectPerformance?ClassId={seed.ClassId}"));

        // 6 in the class, 4 students with finished attempts and 5 finished attempts (No4 counts
        // twice). The average is (100+100+100+100+50)/5 = 90, highest 100, lowest 50.
        Assert.Contains("Maths JSS1 6 4 5 90 100 50 100", html);
        // A subject with no exams is still listed, with zeros.
        Assert.Contains("Art JSS1 6 0 0 0 0 0 0", html);
    }

    [Fact]
    public async Task Class_summary_averages_per_student_into_five_bands_and_lists_the_class_subjects()
    {
        var (app, admin, seed) = await SatAsync();
        using var _ = app;

        var html = Text(await admin.HtmlAsync($"/Reports/ClassSummary?ClassId={seed.ClassId}&SubjectId={seed.SubjectId}"));

        // Here each student is averaged first: No4's 100 and 50 give 75. So the mean is
        // (100+100+100+75)/4 = 93.75 and the lowest is 75.
        Assert.Contains("Students in the class 6 Students who sat 4 Exams counted 1 Average % 93.75 Highest % 100 Lowest % 75 Pass rate % 100", html);
        // One student (75) is in the 61-80 band and three (100) are in 81-100.
        Assert.Contains("81-100 0 0 0 1 3", html);
        var subjects = await admin.GetFromJsonAsync<JsonElement>($"/Reports/ClassSummary?handler=Subjects&classId={seed.ClassId}");
        Assert.Equal("Maths JSS1", subjects[0].GetProperty("name").GetString());
    }
}
