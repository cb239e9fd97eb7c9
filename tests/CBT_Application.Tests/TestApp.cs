/*
 * Runs the web program in memory over its own temporary folder and SQLite file, and gives tests
 * helpers that seed data and drive pages the way a browser would. TestApp hands out a fresh
 * service scope for each database or service call, seeds a licensing School, a class with
 * students, questions and an exam, and exam attempts, and signs in admins or students through the
 * real login forms. Each student's password is hashed from their registration number, so
 * StudentAsync works for numbers that SeedAsync created. The Http extensions read a form's page
 * for its antiforgery token and then post forms, uploads or JSON calls with that token on the same
 * client.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using CBT_Application.Data;
using CBT_Application.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace CBT_Application.Tests;

/// <summary>The program on its own SQLite file in a temporary folder (also its content root).</summary>
public sealed class TestApp(Action<IServiceCollection>? replaceServices = null) : WebApplicationFactory<Program>
{
    /// <summary>
    /// Created once per instance, so every TestApp gets a separate content root and database file,
    /// and Dispose removes both.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("cbt-tests-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // ConfigureTestServices runs after the program's own registrations, so any service
        // registered here replaces the app's version.
        if (replaceServices != null) builder.ConfigureTestServices(replaceServices);
        builder.UseContentRoot(Folder);
        // Points the app's connection string at cbt.db inside Folder, so parallel factories never
        // share data.
        builder.UseSetting("ConnectionStrings:DefaultConnection", "Data Source=" + Path.Combine(Folder, "cbt.db"));
    }

    protected override void Dispose(bool disposing)
    {
        // The base class shuts down the host and its services first, and only then is the folder
        // deleted.
        base.Dispose(disposing);
        if (Directory.Exists(Folder)) Directory.Delete(Folder, recursive: true);
    }

    public async Task<T> Db<T>(Func<ApplicationDbContext, Task<T>> work)
    {
        // ApplicationDbContext is scoped, so each call gets its own scope and context, which is
        // disposed when the work finishes. Reading Services also starts the host if it is not yet
        // running.
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
    }

    /// <summary>
    /// Wraps void work in the generic overload, which returns a throwaway 0.
    /// </summary>
    public Task Db(Func<ApplicationDbContext, Task> work) => Db(async db => { await work(db); return 0; });

    /// <summary>
    /// Because T comes before TService and TService cannot be inferred, callers write both type
    /// arguments.
    /// </summary>
    public async Task<T> Use<T, TService>(Func<TService, Task<T>> work) where TService : notnull
    {
        using var scope = Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<TService>());
    }

    /// <summary>Tests begin behind the licence: an active School row in their own database.</summary>
    public Task LicenseAsync(int maxComputers = 100, int days = 365) => Db(db =>
    {
        // A negative days value gives a licence that has already expired; maxComputers is stored
        // unchanged.
        db.Schools.Add(new School
        {
            SchoolName = "Green Valley College",
            IsActive = true,
            MaxComputers = maxComputers,
            LicenseExpiryDate = DateTime.UtcNow.AddDays(days)
        });
        return db.SaveChangesAsync();
    });

    /// <summary>
    /// With redirects off, a redirect stays the response, so callers can check its Location header.
    /// The client keeps the cookies from each response.
    /// </summary>
    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    public async Task<HttpClient> AdminAsync()
    {
        using (var scope = Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>();
            var roles = scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>();
            // The role is created only if it does not exist yet, so calling this more than once
            // does not add the role twice.
            if (!await roles.RoleExistsAsync("Admin")) await roles.CreateAsync(new IdentityRole("Admin"));
            var user = new IdentityUser { UserName = "admin@test.school", Email = "admin@test.school" };
            await users.CreateAsync(user, "Admin#123");
            await users.AddToRoleAsync(user, "Admin");
        }
        var client = Browser();
        var response = await client.FormAsync("/Login", ("Email", "admin@test.school"), ("Password", "Admin#123"));
        // A good login redirects to "/"; asserting that here makes a failed login fail at this
        // point rather than on a later request.
        Assert.Equal("/", response.Headers.Location?.OriginalString);
        return client;
    }

    public async Task<HttpClient> StudentAsync(string registrationNumber)
    {
        var client = Browser();
        // SeedAsync hashes each registration number as that student's password, so it is posted as
        // both fields.
        var response = await client.FormAsync("/StudentLogin", ("RegistrationNumber", registrationNumber), ("Password", registrationNumber));
        Assert.Equal("/StudentDashboard", response.Headers.Location?.OriginalString);
        return client;
    }

    /// <summary>A class with students, a subject with two objective questions, a passage and a theory
    /// question, and an active exam of 30 minutes.</summary>
    public Task<Seed> SeedAsync(int students = 3) => Db(async db =>
    {
        var cls = new Class { ClassName = "JSS1" };
        var subject = new Subject { SubjectName = "Maths JSS1", Class = cls };
        db.AddRange(cls, subject);
        for (var i = 1; i <= students; i++)
        {
            // Made from "GVC", the two-digit UTC year and a three-digit index; student 7 ends in
            // "007", and indexes above 999 get four digits.
            var reg = $"GVC{DateTime.UtcNow:yy}{i:D3}";
            db.Students.Add(new Student
            {
                RegistrationNumber = reg, FirstName = "Student", LastName = $"No{i}", Class = cls,
                Password = BCrypt.Net.BCrypt.HashPassword(reg)
            });
        }
        // Callers rely on the array order: QuestionIds[0] and [1] are objective, [2] is the
        // reference passage and [3] is the theory question, which also has number 1 but a
        // different type.
        var questions = new[]
        {
            new Question { Subject = subject, QuestionNumber = 1, QuestionText = "2 + 2?", OptionA = "3", OptionB = "4", OptionC = "5", OptionD = "6", CorrectAnswer = "B" },
            new Question { Subject = subject, QuestionNumber = 2, QuestionText = "3 x 3?", OptionA = "6", OptionB = "8", OptionC = "9", OptionD = "12", CorrectAnswer = "C" },
            new Question { Subject = subject, QuestionNumber = 3, QuestionText = "Read the passage.", IsReference = true },
            new Question { Subject = subject, QuestionNumber = 1, QuestionType = "Theory", QuestionText = "Explain photosynthesis.", MaxScore = 4, Keywords = "light, chlorophyll, glucose, oxygen" }
        };
        db.Questions.AddRange(questions);
        var exam = new Exam { Title = "Maths test", Class = cls, Subject = subject, DurationMinutes = 30, IsActive = true, CreatedAt = DateTime.UtcNow };
        db.Exams.Add(exam);
        // One save assigns the ids of the class, subject, students, questions and exam, which are
        // read below.
        await db.SaveChangesAsync();
        // Sorting by Id keeps the list order fixed, so AttemptAsync's student index always picks
        // the same student.
        var studentIds = db.Students.Where(s => s.ClassId == cls.Id).OrderBy(s => s.Id).Select(s => s.Id).ToList();
        return new Seed(cls.Id, subject.Id, exam.Id, studentIds, questions.Select(q => q.Id).ToArray());
    });

    /// <summary>An attempt with the given objective options and theory text, and its status.</summary>
    public Task<int> AttemptAsync(Seed seed, int student, string status, string? q1, string? q2, string? theory = null,
        DateTime? start = null, string? reason = null) => Db(async db =>
    {
        // By default the attempt started 5 minutes ago, well inside the exam's 30 minutes.
        var startTime = start ?? DateTime.UtcNow.AddMinutes(-5);
        // Only a "Completed" attempt gets an EndTime, 10 minutes after it started; any other
        // status leaves EndTime null.
        var attempt = new ExamAttempt
        {
            ExamId = seed.ExamId, StudentId = seed.StudentIds[student], Status = status,
            StartTime = startTime, CreatedAt = startTime, LastActivity = startTime, SubmitReason = reason,
            EndTime = status == "Completed" ? startTime.AddMinutes(10) : null
        };
        db.ExamAttempts.Add(attempt);
        // Saved before the answers so that attempt.Id has been generated for them to reference.
        await db.SaveChangesAsync();
        void Answer(int question, string? option, string? text)
        {
            // When both option and text are null no row is added, which leaves that question
            // unanswered.
            if (option != null || text != null)
                db.StudentAnswers.Add(new StudentAnswer { AttemptId = attempt.Id, QuestionId = seed.QuestionIds[question], SelectedOption = option, AnswerText = text });
        }
        Answer(0, q1, null);
        Answer(1, q2, null);
        // The theory text goes to QuestionIds[3]; the passage at index 2 is never answered.
        Answer(3, null, theory);
        await db.SaveChangesAsync();
        return attempt.Id;
    });
}

public sealed record Seed(int ClassId, int SubjectId, int ExamId, List<int> StudentIds, int[] QuestionIds);

public static class Http
{
    /// <summary>The page's HTML, decoded, after checking that it opened.</summary>
    public static async Task<string> HtmlAsync(this HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        // With redirects off, a redirect (for example to a login page) fails here instead of
        // returning that page's HTML.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Decoded so tests can search for text such as apostrophes or ampersands as they appear to
        // users.
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }

    public static async Task<string> TextAsync(this HttpResponseMessage response) =>
        WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());

    public static async Task<string> TokenAsync(this HttpClient client, string page)
    {
        var html = await client.HtmlAsync(page);
        // The pattern needs the name, type and value attributes in that order, as the hidden token
        // input renders them.
        return Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
    }

    /// <summary>The page that holds a handler's form: its URL without the handler.</summary>
    private static string PageOf(string url)
    {
        // Drops only the handler pair: "/Exam?handler=Save&id=5" becomes "/Exam?id=5", and
        // "/Exam?handler=Save" becomes "/Exam".
        var parts = url.Split('?');
        var query = parts.Length > 1 ? parts[1].Split('&').Where(p => !p.StartsWith("handler=")).ToArray() : [];
        return query.Length > 0 ? parts[0] + "?" + string.Join("&", query) : parts[0];
    }

    /// <summary>Opens the form's page for its token and posts the fields as the form does.</summary>
    public static async Task<HttpResponseMessage> FormAsync(this HttpClient client, string url, params (string Name, string Value)[] fields)
    {
        // The GET and the POST use the same client, so the antiforgery cookie from the GET is sent
        // along with the token.
        var token = await TokenAsync(client, PageOf(url));
        var values = fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value)).Append(new("__RequestVerificationToken", token));
        return await client.PostAsync(url, new FormUrlEncodedContent(values));
    }

    public static async Task<HttpResponseMessage> UploadAsync(this HttpClient client, string url, string field, string fileName, byte[] content,
        params (string Name, string Value)[] fields)
    {
        // The token goes in as a normal form field and the file part carries the field and file
        // names that model binding reads.
        var form = new MultipartFormDataContent
        {
            { new StringContent(await TokenAsync(client, PageOf(url))), "__RequestVerificationToken" },
            { new ByteArrayContent(content), field, fileName }
        };
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        return await client.PostAsync(url, form);
    }

    /// <summary>A fetch() from a page: JSON body, the page's antiforgery token in the header, JSON back.</summary>
    public static async Task<JsonElement> JsonAsync(this HttpClient client, string url, string token, object? body = null)
    {
        // With no body it sends an empty JSON object; the token goes in a header, as a page's
        // fetch() would send it.
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body ?? new { }) };
        request.Headers.Add("RequestVerificationToken", token);
        var response = await client.SendAsync(request);
        // Asserts 200 before parsing, so an error or redirect fails the test instead of failing in
        // the JSON parser.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}
