/*
 * Exercises the repositories against a real encrypted database. A fresh TestDatabase is created
 * for each test, because xUnit builds a new instance of the class per test and calls Dispose
 * afterwards, which deletes the folder. The repositories are constructed without arguments and
 * work through the shared Database.Instance that TestDatabase opens. Every test starts with one
 * patient whose PatientId is "7". AddSession adds a WorkRestSession owned by that patient, with a
 * two-sample graph and a channel average.
 */
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using ObnoTec.Repositories;
using Xunit;

namespace ObnoTec.Data.Tests;

public class RepositoryTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the database is open by the time the
    /// patient is added.
    /// </summary>
    private readonly TestDatabase t = new TestDatabase();
    private readonly Patient patient = new Patient { PatientId = "7", FirstName = "Ann", Surname = "Lee" };

    public RepositoryTests() => new PatientRepository().Add(patient);

    public void Dispose() => t.Dispose();

    private WorkRestSession AddSession(int number, long conditionId = 0, long painTypeId = 0)
    {
        // Number becomes the day of the date, so it must stay between 1 and 31.
        var session = new WorkRestSession
        {
            PatientId = patient.Id, Number = number, Date = new DateTime(2024, 1, number), ConditionId = conditionId, PainTypeId = painTypeId,
            Graph = new Graph { Channel1Emg = new[] { new Sample(0, 1.5, SampleType.Prepare | SampleType.Work), new Sample(0.5, 150.0, SampleType.Work) } }
        };
        // This relies on a new session having a non-null Channel1.
        session.Channel1.WorkAverage = 12.5;
        new SessionRepository().Add(session);
        return session;
    }

    [Fact]
    public void UsersHashPasswordsAndDeactivateOnRemove()
    {
        var users = new UserRepository();
        var legacy = new User { Login = "old", Password = PasswordHelper.HashPassword("secret") };
        users.Add(new User { Login = "Admin", PasswordPbkdf2 = PasswordHelper.HashPasswordPBKDF2(SecureConfigurationManager.DefaultAdminPassword) });
        users.Add(legacy);

        // Lookup by login ignores case and surrounding spaces: " admin " finds "Admin".
        Assert.True(PasswordHelper.VerifyPasswordPBKDF2(SecureConfigurationManager.DefaultAdminPassword, users.GetByLogin(" admin ").PasswordPbkdf2));
        Assert.False(PasswordHelper.VerifyPasswordPBKDF2("wrong", users.GetByLogin("Admin").PasswordPbkdf2));
        var found = users.GetByLogin("old");
        // This relies on HashPassword returning the same string for the same input.
        Assert.Equal(PasswordHelper.HashPassword("secret"), found.Password);
        // Moves the legacy user to PBKDF2 by setting the new hash and clearing the old one in a
        // single update.
        found.PasswordPbkdf2 = PasswordHelper.HashPasswordPBKDF2("secret");
        found.Password = null;
        users.Update(found);
        Assert.True(PasswordHelper.VerifyPasswordPBKDF2("secret", users.GetById(legacy.Id).PasswordPbkdf2));

        // With both hashes empty, Update throws InvalidOperationException.
        found.PasswordPbkdf2 = null;
        Assert.Throws<InvalidOperationException>(() => users.Update(found));
        // Remove deactivates the user instead of deleting it: GetByLogin no longer finds "old",
        // but GetAllWithDeleted still counts both users.
        users.Remove(legacy.Id);
        Assert.Null(users.GetByLogin("old"));
        Assert.Equal(2, users.GetAllWithDeleted().Count());
    }

    [Fact]
    public void PatientsNumberAndRemoveWithEverythingTheyOwn()
    {
        var patients = new PatientRepository();
        var session = AddSession(1);
        new HomeReportEntryRepository().InsertAll(new[] { new HomeReportEntry { PatientId = patient.Id } });
        new GameStorageRepository().Add(new GameStorage { PatientId = patient.Id, Game = "g" });
        new DeviceReportRepository().Add(new DeviceReport { PatientId = patient.Id, Number = 1, Sessions = new DeviceSession[0] });
        new ElectrodePlacementRepository().Add(new ElectrodePlacement { SessionId = session.Id, SessionType = Database.GetSessionType(session), Image = 1 });

        // With only "7" present, the next patient id is 8.
        Assert.Equal(8, patients.GetNextPatientId());
        // The second argument excludes the record with that Id, so editing a patient does not
        // collide with its own PatientId; 0 excludes nothing.
        Assert.True(patients.PatientIdExists("7", 0));
        Assert.False(patients.PatientIdExists("7", patient.Id));
        patients.SetDefaultPatient(patient);
        Assert.Equal(patient.Id, patients.GetDefaultPatient().Id);

        // Remove also deletes everything the patient owns, as the asserts below check store by
        // store, including the graph and electrode placement reached only through the session.
        patients.Remove(patient.Id);

        Assert.Null(patients.GetById(patient.Id));
        Assert.Empty(new SessionRepository().GetAllForPatient(patient.Id));
        Assert.Null(new GraphRepository().GetById(session.GraphId));
        Assert.Empty(new HomeReportEntryRepository().GetAllForPatient(patient.Id));
        Assert.Null(new GameStorageRepository().GetByGameAndPatient("g", patient.Id));
        Assert.Empty(new DeviceReportRepository().GetAll());
        Assert.Null(new ElectrodePlacementRepository().GetForSession(session));
    }

    [Fact]
    public void SessionsKeepSamplesChannelsAndGraphs()
    {
        var sessions = new SessionRepository();
        var graphs = new GraphRepository();
        var markers = new GraphMarkerRepository();
        var first = AddSession(1);
        AddSession(2);
        markers.Add(new GraphMarker { GraphId = first.GraphId, Comments = "cough", Type = GraphMarkerType.Marker });
        markers.Add(new GraphMarker { GraphId = first.GraphId, Comments = "swallow", Type = GraphMarkerType.Marker });
        markers.Add(new GraphMarker { GraphId = first.GraphId, Comments = "swallow", Type = GraphMarkerType.Marker });
        markers.Add(new GraphMarker { GraphId = first.GraphId, Comments = "moved", Type = GraphMarkerType.Artifact });
        new GraphIndicatorRepository().Add(new GraphIndicator { GraphId = first.GraphId, Value = 3 });
        graphs.UpdateSettings(first.GraphId, new GraphSettings { ScaleX = 20, MarkersVisible = true });

        // The later checks on first.GraphId rely on this returning session 1 first.
        var read = (WorkRestSession)sessions.GetAllForPatient(patient.Id).First();
        var graph = graphs.GetById(read.GraphId);

        Assert.Equal(12.5, read.Channel1.WorkAverage);
        // Sample compares by value here, so the stored channel must read back with the same times,
        // values and types.
        Assert.Equal(first.Graph.Channel1Emg, graph.Channel1Emg);
        Assert.Equal((20.0, true), (graph.Settings.ScaleX, graph.Settings.MarkersVisible));
        // Four markers, with the artifact counted.
        Assert.Equal(4, graph.Markers.Length);
        Assert.Single(graph.Indicators);
        Assert.Equal(new[] { "swallow", "cough" }, markers.GetCommonComments(GraphMarkerType.Marker));
        // One more than the highest number in use, which is 2.
        Assert.Equal(3, sessions.GetNextSessionNumber(patient.Id));

        // Removing the session also deletes its graph and markers. The other session stays.
        sessions.Remove(read);
        Assert.Null(graphs.GetById(first.GraphId));
        Assert.Empty(markers.GetAllForGraph(first.GraphId));
        Assert.Single(sessions.GetAllForPatient(patient.Id));
    }

    [Fact]
    public void TemplatesAndPeriodsKnowTheirAuthors()
    {
        var author = new User { Login = "t", Password = "x", Name = "Therapist" };
        new UserRepository().Add(author);
        var templates = new TemplateRepository();
        var periods = new PeriodRepository();
        templates.Add(new Template { AuthorId = author.Id, Name = "Ramp", Channel1 = new[] { new Sample(0.5, 0.25) } });
        periods.Add(new Period { AuthorId = author.Id, Name = "Rest", Samples = new[] { new Sample(1, 2) } });

        // GetAllWithAuthors fills in Author from AuthorId.
        Assert.Equal("Therapist", templates.GetAllWithAuthors().Single().Author.Name);
        Assert.Equal(new[] { new Sample(0.5, 0.25) }, templates.GetByName("Ramp").Channel1);
        Assert.True(templates.NameExists("Ramp"));
        Assert.Equal("Therapist", periods.GetAllWithAuthors().Single().Author.Name);
        Assert.True(periods.NameExists("Rest"));
        // Names are checked per repository: the template "Ramp" does not count as a period.
        Assert.False(periods.NameExists("Ramp"));
    }

    [Fact]
    public void ConditionsAndPainTypesAreReplacedOnDelete()
    {
        var conditions = new ConditionRepository();
        var painTypes = new PainTypeRepository();
        var stroke = new Condition { Name = "Stroke" };
        conditions.Add(stroke);
        // A new database already holds a condition with IsNone set and a pain type named "Aching".
        var none = conditions.GetAll().First(c => c.IsNone);
        var aching = painTypes.GetAll().First(p => p.Name == "Aching");
        var session = AddSession(1, stroke.Id, aching.Id);
        // The progress report also points at stroke, so the reassignment of reports is checked
        // too.
        new ProgressReportRepository().Add(new ProgressReport { PatientId = patient.Id, ConditionId = stroke.Id, Sessions = new WorkRestSession[0] });

        Assert.True(conditions.HasSessions(stroke));
        Assert.True(painTypes.HasSessions(aching));
        Assert.False(conditions.HasSessions(none));

        // RemoveWithReplace deletes stroke and points the sessions and progress reports that used
        // it at none.
        conditions.RemoveWithReplace(stroke, none);

        Assert.Null(conditions.GetById(stroke.Id));
        // QueryById reads the raw row to show the stored ConditionId.
        Assert.Equal(none.Id, Database.Instance.QueryById<WorkRestSession>(session.Id).ConditionId);
        Assert.Equal(none.Id, new ProgressReportRepository().GetAll().Single().ConditionId);
    }

    [Fact]
    public void AttachmentsComeWithoutContentsUntilAsked()
    {
        var attachments = new AttachmentRepository();
        var session = AddSession(1);
        attachments.Add(new Attachment { SessionId = session.Id, SessionType = Database.GetSessionType(session), Name = "a.pdf", Contents = new byte[] { 1, 2, 3 } });
        new ElectrodePlacementRepository().Add(new ElectrodePlacement { SessionId = session.Id, SessionType = Database.GetSessionType(session), Image = 1 });

        // Listing leaves Contents null; GetContents loads the bytes separately.
        var listed = attachments.GetAllForSession(session).Single();
        Assert.Null(listed.Contents);
        Assert.Equal(new byte[] { 1, 2, 3 }, attachments.GetContents(listed));
        // AttachmentCount on a listed session gives the number of its attachments.
        Assert.Equal(1, new SessionRepository().GetAllForPatient(patient.Id).Single().AttachmentCount);
        Assert.Equal(1, new ElectrodePlacementRepository().GetForSession(session).Image);
        // Lookups match on session type as well as Id: an EtsSession with the same Id finds
        // nothing.
        Assert.Null(new ElectrodePlacementRepository().GetForSession(new EtsSession { Id = session.Id }));

        // Removing the session deletes its attachments and electrode placement.
        new SessionRepository().Remove(session);
        Assert.Empty(attachments.GetAll());
        Assert.Null(new ElectrodePlacementRepository().GetForSession(session));
    }

    [Fact]
    public void OptionsReferrersAndSavedDevicesAreSaved()
    {
        var options = new OptionRepository();
        options.Save(new Option { Key = "Language", Value = "en" });
        // Options are keyed by Key: the second Language save replaces "en" with "de" instead of
        // adding a row.
        options.SaveAll(new[] { new Option { Key = "Language", Value = "de" }, new Option { Key = "Units", Value = "Kg" } });
        var referrers = new ReferrerRepository();
        var referrer = new Referrer { Name = "Dr. A" };
        referrers.Add(referrer);
        referrer.Phone = "123";
        referrers.Update(referrer);
        var devices = new SavedDeviceRepository();
        devices.Add(new SavedDevice { Address = 0xA4C138000001, Name = "Bravo" });

        // Sorted here because the test does not assume an order from GetAll.
        Assert.Equal(new[] { "Language=de", "Units=Kg" }, options.GetAll().Select(o => o.Key + "=" + o.Value).OrderBy(x => x));
        Assert.Equal("123", referrers.GetById(referrer.Id).Phone);
        Assert.Equal("Bravo", devices.GetByAddress(0xA4C138000001).Name);
    }

    [Fact]
    public void ReportsHoldTheirSessionsAndProtectThem()
    {
        var deviceSession = new DeviceSession { PatientId = patient.Id, Number = 4 };
        new SessionRepository().Add(deviceSession);
        var workRest = AddSession(2);
        var deviceReports = new DeviceReportRepository();
        var progressReports = new ProgressReportRepository();
        // Before any report exists, the next report number is 1.
        deviceReports.Add(new DeviceReport { PatientId = patient.Id, Number = deviceReports.GetNextReportNumber(patient), Sessions = new[] { deviceSession } });
        progressReports.Add(new ProgressReport { PatientId = patient.Id, Number = 1, Sessions = new[] { workRest } });

        var deviceReport = deviceReports.GetAllWithPatients().Single();
        // GetAllWithPatients fills in Patient, and SessionNumbersText lists the numbers of the
        // report's sessions, here the single session numbered 4.
        Assert.Equal((1, "4", "Ann"), (deviceReport.Number, deviceReport.SessionNumbersText, deviceReport.Patient.FirstName));
        Assert.Equal(2, deviceReports.GetNextReportNumber(patient));
        Assert.Equal(deviceSession.Id, deviceReports.GetSessions(deviceReport).Single().Id);
        // "2" is the Number of workRest.
        Assert.Equal("2", progressReports.GetAllForPatient(patient).Single().SessionNumbers);
        Assert.True(progressReports.IsSessionInUse(workRest));

        // A session held by a device report is not deleted. Its row stays, and its PatientId reads
        // back as 0.
        new SessionRepository().Remove(deviceSession);
        Assert.Equal(0, Database.Instance.QueryById<DeviceSession>(deviceSession.Id).PatientId);

        // Once the reports are gone, nothing holds the session any more.
        deviceReports.RemoveAllForPatient(patient.Id);
        Assert.False(deviceReports.IsSessionInUse(deviceSession));
    }

    [Fact]
    public void HomeReportsAndGamesBelongToTheirPatient()
    {
        var other = new Patient { PatientId = "8" };
        new PatientRepository().Add(other);
        var home = new HomeReportEntryRepository();
        var entry = new HomeReportEntry { PatientId = patient.Id, Date = new DateTime(2024, 5, 1), Stim2 = 7 };
        entry.Channel2.RestAverage = 4.5;
        home.InsertAll(new[] { entry, new HomeReportEntry { PatientId = patient.Id } });
        // Copies both entries to the other patient and keeps their values.
        home.CopyToOtherPatient(patient, other);
        var games = new GameSessionRepository();
        // The next number is taken before each Add, so the two sessions get 1 and then 2.
        games.Add(new GameSession { PatientId = patient.Id, Number = games.GetNextSessionNumber(patient.Id), Game = "Pong" });
        games.Add(new GameSession { PatientId = patient.Id, Number = games.GetNextSessionNumber(patient.Id), Game = "Pong" });
        var storage = new GameStorageRepository();
        storage.Add(new GameStorage { PatientId = patient.Id, Game = "Pong", Storage = "level=3" });

        // The lowest Id is taken as the copy of entry, which assumes the copies keep their
        // insertion order.
        var copied = home.GetAllForPatient(other.Id).OrderBy(e => e.Id).First();
        Assert.Equal((7.0, 4.5, new DateTime(2024, 5, 1)), (copied.Stim2, copied.Channel2.RestAverage, copied.Date));
        Assert.Equal(2, home.GetAllForPatient(patient.Id).Count());
        Assert.Equal(new[] { 1, 2 }, games.GetAllForPatient(patient.Id).Select(g => g.Number));
        Assert.Equal("level=3", storage.GetByGameAndPatient("Pong", patient.Id).Storage);
        // Storage is kept per game and patient, so the same game for another patient finds
        // nothing.
        Assert.Null(storage.GetByGameAndPatient("Pong", other.Id));

        // ClearAll removes only this patient's entries; the two copies for the other patient
        // remain, so GetAll still counts 2.
        home.ClearAll(patient.Id);
        games.RemoveAllForPatient(patient.Id);
        Assert.Empty(home.GetAllForPatient(patient.Id));
        Assert.Equal(2, home.GetAll().Count());
        Assert.Empty(games.GetAll());
    }
}
