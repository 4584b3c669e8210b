/*
 * Exercises the badge and import endpoints through the HTTP client against the shared hosted
 * server, and checks status codes, error bodies and the raw PDF bytes it returns. Each test signs
 * in as admin and creates its own event, so tests share the server but not their data. Badge types
 * link a template to a role and map template placeholders to attendee fields. Print jobs render
 * badges from those types. Imports move through upload, remap, commit and an error report, in that
 * order.
 */
using System.Text;
using Gatekeeper.Client;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Gatekeeper.Domain.Entities;

namespace Gatekeeper.Tests;

/// <summary>
/// Joining the "server" collection gives every class in it one ServerFixture instance, and xUnit
/// runs those classes one after another.
/// </summary>
[Collection("server")]
public class ServerBadgeTests(ServerFixture server)
{
    /// <summary>
    /// The parameters are ordered for the tests, and the helper reorders them into the request's
    /// constructor. A null map becomes an empty dictionary.
    /// </summary>
    private static BadgeTypeRequest Type(string name, int template, Guid? role = null, bool isDefault = false,
        Dictionary<string, string>? map = null) => new(name, template, map ?? [], role, isDefault);

    private static string Text(byte[] pdf)
    {
        // Latin-1 maps each byte to exactly one char, so binary PDF streams decode without errors
        // and the text markers can be searched as strings.
        var text = Encoding.Latin1.GetString(pdf);
        Assert.StartsWith("%PDF-1.", text);
        // The trailer must end with a newline. A PDF ending in "%%EOF" alone fails this check.
        Assert.EndsWith("%%EOF\n", text);
        return text;
    }

    [Fact]
    public async Task Badge_types_are_created_and_validated_against_the_template()
    {
        var api = await server.AdminAsync();
        var s = await ServerFixture.EventAsync(api);
        var templates = await api.GetBadgeTemplatesAsync();
        Assert.NotEmpty(templates);
        var template = templates[0];

        var created = await api.CreateBadgeTypeAsync(s.Event.Id, Type("Delegates", template.Id, s.Role.Id,
            map: new() { [template.Placeholders[0]] = BadgeFields.LastName }));
        Assert.Equal(BadgeFields.LastName, created.PlaceholderMap[template.Placeholders[0]]);
        Assert.Equal(created.Id, Assert.Single(await api.GetBadgeTypesAsync(s.Event.Id)).Id);
        // The update sends no role and no map. Only the new name and the default flag are asserted
        // afterwards.
        await api.UpdateBadgeTypeAsync(s.Event.Id, created.Id, Type("Delegates 2", template.Id, isDefault: true));
        Assert.Equal(("Delegates 2", true), ((await api.GetBadgeTypesAsync(s.Event.Id))[0].Name, (await api.GetBadgeTypesAsync(s.Event.Id))[0].IsDefault));

        // A blank name and template id 0 are both rejected in a single response, with one
        // camel-cased key per field.
        var missing = await Assert.ThrowsAsync<GatekeeperApiException>(() => api.CreateBadgeTypeAsync(s.Event.Id, Type(" ", 0)));
        Assert.Contains("\"name\":[\"required\"]", missing.Body);
        Assert.Contains("\"dinnoTemplateId\":[\"required\"]", missing.Body);
        // An unknown role id and an unknown placeholder are reported together. The placeholder
        // error is keyed by its dotted path.
        var wrong = await Assert.ThrowsAsync<GatekeeperApiException>(() => api.CreateBadgeTypeAsync(s.Event.Id,
            Type("X", template.Id, Guid.NewGuid(), map: new() { ["no_such_placeholder"] = BadgeFields.FullName })));
        Assert.Contains("ruleRoleId", wrong.Body);
        Assert.Contains("placeholderMap.no_such_placeholder", wrong.Body);
        var gone = await Assert.ThrowsAsync<GatekeeperApiException>(() => api.CreateBadgeTypeAsync(s.Event.Id, Type("X", 999_999)));
        Assert.Contains("no such template", gone.Body);

        await api.DeleteBadgeTypeAsync(s.Event.Id, created.Id);
        Assert.Empty(await api.GetBadgeTypesAsync(s.Event.Id));
    }

    [Fact]
    public async Task Preview_and_render_give_a_pdf_that_carries_the_attendee()
    {
        var api = await server.AdminAsync();
        var s = await ServerFixture.EventAsync(api);
        var template = (await api.GetBadgeTemplatesAsync()).First(t => t.Placeholders.Contains(BadgeFields.FullName));
        var type = await api.CreateBadgeTypeAsync(s.Event.Id, Type("All", template.Id, isDefault: true));
        var ana = await ServerFixture.PersonAsync(api, s, "Ana", "Novak");
        await ServerFixture.PersonAsync(api, s, "Ivo", "Horvat");

        // The preview is asked for with no attendee and the render with no type id. Both still
        // come back with Ana's name, and the render falls back to the default type.
        Assert.Contains("(full_name: Ana Novak)", Text(await api.PreviewBadgeTypeAsync(s.Event.Id, type.Id)));
        var rendered = Text(await api.RenderBadgeAsync(s.Event.Id, ana.Id));
        Assert.Contains("(full_name: Ana Novak)", rendered);
        Assert.Contains("/Count 1", rendered);
        // Mapping the full_name placeholder to the last-name field changes the rendered value from
        // "Ana Novak" to "Novak".
        var mapped = await api.CreateBadgeTypeAsync(s.Event.Id, Type("Surname", template.Id, map: new() { [BadgeFields.FullName] = BadgeFields.LastName }));
        Assert.Contains("(full_name: Novak)", Text(await api.RenderBadgeAsync(s.Event.Id, ana.Id, mapped.Id)));
    }

    [Fact]
    public async Task Print_job_from_a_filter_is_ready_with_a_pdf_and_marks_badges_printed()
    {
        var api = await server.AdminAsync();
        var s = await ServerFixture.EventAsync(api);
        var press = await api.CreateRoleAsync(s.Event.Id, new NameRequest("Press"));
        var template = (await api.GetBadgeTemplatesAsync())[0];
        // This type applies only to the Delegate role and is not the default, so Eva, who has the
        // Press role, has no badge type.
        await api.CreateBadgeTypeAsync(s.Event.Id, Type("Delegates", template.Id, s.Role.Id));
        var ana = await ServerFixture.PersonAsync(api, s, "Ana", "Novak");
        var ivo = await ServerFixture.PersonAsync(api, s, "Ivo", "Horvat");
        var eva = await api.CreateAttendeeAsync(s.Event.Id, new AttendeeRequest("Eva", "Kos", "SI", press.Id));
        await ServerFixture.PersonAsync(api, s, "Ema", "Zorn", "HR");

        // The Country filter keeps Ana, Ivo and Eva and drops Ema (HR), which gives 3 items. Eva
        // has no matching type and fails, which gives Rendered 2 and Failed 1. The empty name is
        // replaced by a generated one.
        var job = await api.CreatePrintJobAsync(s.Event.Id, new CreatePrintJobRequest("", [], new AttendeeQuery(Country: "SI")));
        Assert.False(string.IsNullOrWhiteSpace(job.Name));
        Assert.Equal((PrintJobStatus.Ready, 3, 2, 1, true), (job.Status, job.Total, job.Rendered, job.Failed, job.PdfReady));
        Assert.Equal([1, 2, 3], job.Items.Select(i => i.Sequence));
        var failed = job.Items.Single(i => i.Status == PrintItemStatus.Failed);
        Assert.Equal(eva.Id, failed.AttendeeId);
        Assert.NotNull(failed.Error);
        // The PDF holds pages only for rendered items: 2 pages, not 3.
        Assert.Contains("/Count 2", Text(await api.GetPrintJobPdfAsync(s.Event.Id, job.Id)));

        await api.CreateBadgeTypeAsync(s.Event.Id, Type("Press", template.Id, press.Id));
        // Once a Press type exists, a retry of the same job renders Eva too.
        await api.RetryPrintJobAsync(s.Event.Id, job.Id);
        Assert.Equal((3, 0), ((await api.GetPrintJobAsync(s.Event.Id, job.Id)).Rendered, (await api.GetPrintJobAsync(s.Event.Id, job.Id)).Failed));

        await api.MarkBadgePrintedAsync(s.Event.Id, ivo.Id);
        await api.HandOverBadgeAsync(s.Event.Id, ivo.Id, new HandoverRequest(true, null, null));
        await api.MarkPrintJobPrintedAsync(s.Event.Id, job.Id);
        var printed = await api.GetPrintJobAsync(s.Event.Id, job.Id);
        Assert.Equal(PrintJobStatus.Printed, printed.Status);
        Assert.NotNull(printed.PrintedAt);
        // Marking the job printed moves Ana to Printed. Ivo was already handed over and stays
        // HandedOver.
        Assert.Equal(BadgeStatus.Printed, (await api.GetAttendeeAsync(s.Event.Id, ana.Id)).BadgeStatus);
        Assert.Equal(BadgeStatus.HandedOver, (await api.GetAttendeeAsync(s.Event.Id, ivo.Id)).BadgeStatus);
        Assert.Contains(await api.GetPrintJobsAsync(s.Event.Id), j => j.Id == job.Id);

        // No attendee has country AT, so the job has no items and its PDF request returns 404.
        var empty = await api.CreatePrintJobAsync(s.Event.Id, new CreatePrintJobRequest("None", [], new AttendeeQuery(Country: "AT")));
        Assert.Equal(404, (await Assert.ThrowsAsync<GatekeeperApiException>(() => api.GetPrintJobPdfAsync(s.Event.Id, empty.Id))).StatusCode);
        await api.CancelPrintJobAsync(s.Event.Id, empty.Id);
        Assert.Equal(PrintJobStatus.Cancelled, (await api.GetPrintJobAsync(s.Event.Id, empty.Id)).Status);
    }

    [Fact]
    public async Task Csv_import_validates_remaps_commits_and_reports_errors()
    {
        var api = await server.AdminAsync();
        var s = await ServerFixture.EventAsync(api);
        // The file is semicolon-separated. The quoted company keeps its inner semicolon, the
        // second row names its country in full, and the third row has no first name.
        const string csv = "Name 1;Surname;Country;Role;Company\n" +
                           "Ana;Novak;SI;Delegate;\"Acme; Ltd\"\n" +
                           "Ivo;Horvat;Croatia;Speaker;\n" +
                           ";Nameless;SI;Delegate;\n" +
                           "Eva;Kos;Atlantis;Delegate;\n";
        var batch = await api.UploadImportAsync(s.Event.Id, "people.csv", new MemoryStream(Encoding.UTF8.GetBytes(csv)));
        Assert.Equal(["Name 1", "Surname", "Country", "Role", "Company"], batch.Columns);
        Assert.Equal("Surname", batch.ColumnMap[BadgeFields.LastName]);
        Assert.Equal("Company", batch.ColumnMap[BadgeFields.Organisation]);
        Assert.False(batch.ColumnMap.ContainsKey(BadgeFields.FirstName));
        // "Name 1" is not recognised as a first-name column. With no first name mapped, every one
        // of the 4 rows is an error.
        Assert.Equal((4, 0, 4), (batch.RowCount, batch.OkCount, batch.ErrorCount));

        var map = new Dictionary<string, string>(batch.ColumnMap) { [BadgeFields.FirstName] = "Name 1" };
        batch = await api.RemapImportAsync(s.Event.Id, batch.Id, new ImportMappingRequest(map));
        // Rows are numbered with the header as row 1. Row 2 (Ana) is OK. Row 3 (Ivo: "Croatia",
        // new role "Speaker") is a warning. Row 4 (no first name) and row 5 ("Atlantis") are
        // errors.
        Assert.Equal((1, 1, 2), (batch.OkCount, batch.WarningCount, batch.ErrorCount));
        var errors = (await api.GetImportRowsAsync(s.Event.Id, batch.Id, ImportRowStatus.Error)).Items;
        Assert.Equal([4, 5], errors.Select(r => r.RowNumber));
        Assert.Contains("Atlantis", errors[1].Messages[0]);
        Assert.Equal("Acme; Ltd", (await api.GetImportRowsAsync(s.Event.Id, batch.Id, ImportRowStatus.Ok)).Items[0].Cells["Company"]);

        var commit = await api.CommitImportAsync(s.Event.Id, batch.Id);
        // The OK row and the warning row are created and the 2 error rows are skipped.
        Assert.Equal((2, 2, ImportStatus.Imported), (commit.Created, commit.Skipped, commit.Batch.Status));
        Assert.Contains(await api.GetRolesAsync(s.Event.Id), r => r.Name == "Speaker");
        var ivo = (await api.GetAttendeesAsync(s.Event.Id, new(Search: "Horvat"))).Items.Single();
        Assert.Equal(("HR", "Speaker"), (ivo.CountryCode, ivo.RoleName));
        // A batch that has already been imported cannot be committed again.
        Assert.Equal(409, (await Assert.ThrowsAsync<GatekeeperApiException>(() => api.CommitImportAsync(s.Event.Id, batch.Id))).StatusCode);

        // Trim drops the trailing newline so Split yields no empty last line. The 4 lines are a
        // header, the warning row and the 2 error rows.
        var report = Encoding.UTF8.GetString(await api.GetImportErrorsCsvAsync(s.Event.Id, batch.Id)).Trim().Split('\n');
        Assert.Equal(4, report.Length);
        Assert.StartsWith("3,Warning,", report[1]);
    }

    [Fact]
    public async Task Desktop_sample_workbook_imports_its_example_row()
    {
        var api = await server.AdminAsync();
        var s = await ServerFixture.EventAsync(api);
        // The workbook is read from the test output folder, so it must be copied there at build
        // time.
        var path = Path.Combine(AppContext.BaseDirectory, "attendee-import-sample.xlsx");
        await using var file = File.OpenRead(path);
        var batch = await api.UploadImportAsync(s.Event.Id, "attendee-import-sample.xlsx", file);
        Assert.Equal(9, batch.Columns.Count);
        Assert.Equal(9, batch.ColumnMap.Count);
        Assert.Equal((1, 1), (batch.RowCount, batch.OkCount));
        var commit = await api.CommitImportAsync(s.Event.Id, batch.Id);
        var row = Assert.Single((await api.GetAttendeesAsync(s.Event.Id, new())).Items);
        // The photo path is asserted as the workbook supplies it, with the surname first.
        Assert.Equal((1, "Ana", "Novak", "SI", "Novak Ana.jpg"), (commit.Created, row.FirstName, row.LastName, row.CountryCode, row.PhotoPath));
    }
}
