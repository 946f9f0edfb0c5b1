/*
 * Serves repository calls that arrive as named packets: Handle looks up an action string in a
 * table of handler delegates built by the constructor, and the chosen handler decodes its
 * arguments from the PacketReader in a fixed order, makes one call on a repository, and encodes
 * any result into the PacketWriter. The repositories are created only by Initialize, so Initialize
 * must run before the first Handle. Every handler shares the same twenty repository fields and
 * keeps nothing else between calls. Queries reply with one entity, an array of entities or a
 * scalar, Add replies with the entity's Id, and update, remove and clear actions write no reply.
 */
namespace ObnoTec
{
using ObnoTec.Data;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using ObnoTec.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One instance holds the dispatch table and one repository object per interface. Handlers keep all
/// per-call data in locals, so the same instance serves any number of Handle calls in sequence.
/// </summary>
internal class PacketHandler
{
    /// <summary>
    /// Each repository field stays null from construction until Initialize assigns it. A handler
    /// that runs before then throws NullReferenceException at its repository call, after it has
    /// already read its arguments from the reader.
    /// </summary>
    private IAttachmentRepository attachmentRepository;
    private IConditionRepository conditionRepository;
    private IDeviceReportRepository deviceReportRepository;
    private IElectrodePlacementRepository electrodePlacementRepository;
    private IGameSessionRepository gameSessionRepository;
    private IGameStorageRepository gameStorageRepository;
    private IGraphIndicatorRepository graphIndicatorRepository;
    private IGraphMarkerRepository graphMarkerRepository;
    private IGraphRepository graphRepository;
    private IHomeReportEntryRepository homeReportEntryRepository;
    private IOptionRepository optionRepository;
    private IPainTypeRepository painTypeRepository;
    private IPatientRepository patientRepository;
    private IPeriodRepository periodRepository;
    private IProgressReportRepository progressReportRepository;
    private IReferrerRepository referrerRepository;
    private ISavedDeviceRepository savedDeviceRepository;
    private ISessionRepository sessionRepository;
    private ITemplateRepository templateRepository;
    private IUserRepository userRepository;

    /// <summary>
    /// Keys are the exact strings a client sends as the action, in the form interface name, dot,
    /// method name. The default string comparer is ordinal and case-sensitive, so
    /// "IUserRepository.getAll" would not match "IUserRepository.GetAll". Each value takes a reader
    /// placed at the start of the call's arguments and the writer that receives the reply.
    /// </summary>
    private Dictionary<string, Action<PacketReader, PacketWriter>> handlers = new Dictionary<string, Action<PacketReader, PacketWriter>>();
    /// <summary>
    /// Registers every action name. Dictionary.Add throws ArgumentException on a key that is
    /// already present, so a duplicated name stops construction. Each method group binds to this
    /// instance, and the repository fields are read only when a delegate runs, which is why
    /// registration can come before Initialize.
    /// </summary>
    public PacketHandler()
    {
        // Registration order has no effect on lookup. Grouping by interface only keeps each key
        // next to the handler of the same name, and a new action needs both an entry here and a
        // matching private method below.
        handlers.Add("IAttachmentRepository.GetAllForSession", IAttachmentRepository_GetAllForSession);
        handlers.Add("IAttachmentRepository.RemoveAllForSession", IAttachmentRepository_RemoveAllForSession);
        handlers.Add("IAttachmentRepository.GetContents", IAttachmentRepository_GetContents);
        handlers.Add("IAttachmentRepository.GetAll", IAttachmentRepository_GetAll);
        handlers.Add("IAttachmentRepository.GetById", IAttachmentRepository_GetById);
        handlers.Add("IAttachmentRepository.Add", IAttachmentRepository_Add);
        handlers.Add("IAttachmentRepository.Update", IAttachmentRepository_Update);
        handlers.Add("IAttachmentRepository.Remove", IAttachmentRepository_Remove);
        handlers.Add("IConditionRepository.HasSessions", IConditionRepository_HasSessions);
        handlers.Add("IConditionRepository.RemoveWithReplace", IConditionRepository_RemoveWithReplace);
        handlers.Add("IConditionRepository.GetAll", IConditionRepository_GetAll);
        handlers.Add("IConditionRepository.GetById", IConditionRepository_GetById);
        handlers.Add("IConditionRepository.Add", IConditionRepository_Add);
        handlers.Add("IConditionRepository.Update", IConditionRepository_Update);
        handlers.Add("IConditionRepository.Remove", IConditionRepository_Remove);
        handlers.Add("IDeviceReportRepository.GetAllWithPatients", IDeviceReportRepository_GetAllWithPatients);
        handlers.Add("IDeviceReportRepository.GetAll", IDeviceReportRepository_GetAll);
        handlers.Add("IDeviceReportRepository.GetAllForPatient", IDeviceReportRepository_GetAllForPatient);
        handlers.Add("IDeviceReportRepository.GetSessions", IDeviceReportRepository_GetSessions);
        handlers.Add("IDeviceReportRepository.GetNextReportNumber", IDeviceReportRepository_GetNextReportNumber);
        handlers.Add("IDeviceReportRepository.IsSessionInUse", IDeviceReportRepository_IsSessionInUse);
        handlers.Add("IDeviceReportRepository.Add", IDeviceReportRepository_Add);
        handlers.Add("IDeviceReportRepository.Update", IDeviceReportRepository_Update);
        handlers.Add("IDeviceReportRepository.Remove", IDeviceReportRepository_Remove);
        handlers.Add("IDeviceReportRepository.RemoveAllForPatient", IDeviceReportRepository_RemoveAllForPatient);
        handlers.Add("IElectrodePlacementRepository.GetForSession", IElectrodePlacementRepository_GetForSession);
        handlers.Add("IElectrodePlacementRepository.RemoveAllForSession", IElectrodePlacementRepository_RemoveAllForSession);
        handlers.Add("IElectrodePlacementRepository.GetAll", IElectrodePlacementRepository_GetAll);
        handlers.Add("IElectrodePlacementRepository.GetById", IElectrodePlacementRepository_GetById);
        handlers.Add("IElectrodePlacementRepository.Add", IElectrodePlacementRepository_Add);
        handlers.Add("IElectrodePlacementRepository.Update", IElectrodePlacementRepository_Update);
        handlers.Add("IElectrodePlacementRepository.Remove", IElectrodePlacementRepository_Remove);
        handlers.Add("IGameSessionRepository.GetAllForPatient", IGameSessionRepository_GetAllForPatient);
        handlers.Add("IGameSessionRepository.RemoveAllForPatient", IGameSessionRepository_RemoveAllForPatient);
        handlers.Add("IGameSessionRepository.GetNextSessionNumber", IGameSessionRepository_GetNextSessionNumber);
        handlers.Add("IGameSessionRepository.GetAll", IGameSessionRepository_GetAll);
        handlers.Add("IGameSessionRepository.GetById", IGameSessionRepository_GetById);
        handlers.Add("IGameSessionRepository.Add", IGameSessionRepository_Add);
        handlers.Add("IGameSessionRepository.Update", IGameSessionRepository_Update);
        handlers.Add("IGameSessionRepository.Remove", IGameSessionRepository_Remove);
        handlers.Add("IGameStorageRepository.GetByGameAndPatient", IGameStorageRepository_GetByGameAndPatient);
        handlers.Add("IGameStorageRepository.ClearAll", IGameStorageRepository_ClearAll);
        handlers.Add("IGameStorageRepository.GetAll", IGameStorageRepository_GetAll);
        handlers.Add("IGameStorageRepository.GetById", IGameStorageRepository_GetById);
        handlers.Add("IGameStorageRepository.Add", IGameStorageRepository_Add);
        handlers.Add("IGameStorageRepository.Update", IGameStorageRepository_Update);
        handlers.Add("IGameStorageRepository.Remove", IGameStorageRepository_Remove);
        handlers.Add("IGraphIndicatorRepository.GetAllForGraph", IGraphIndicatorRepository_GetAllForGraph);
        handlers.Add("IGraphIndicatorRepository.RemoveAllForGraph", IGraphIndicatorRepository_RemoveAllForGraph);
        handlers.Add("IGraphIndicatorRepository.GetAll", IGraphIndicatorRepository_GetAll);
        handlers.Add("IGraphIndicatorRepository.GetById", IGraphIndicatorRepository_GetById);
        handlers.Add("IGraphIndicatorRepository.Add", IGraphIndicatorRepository_Add);
        handlers.Add("IGraphIndicatorRepository.Update", IGraphIndicatorRepository_Update);
        handlers.Add("IGraphIndicatorRepository.Remove", IGraphIndicatorRepository_Remove);
        handlers.Add("IGraphMarkerRepository.GetCommonComments", IGraphMarkerRepository_GetCommonComments);
        handlers.Add("IGraphMarkerRepository.GetAllForGraph", IGraphMarkerRepository_GetAllForGraph);
        handlers.Add("IGraphMarkerRepository.RemoveAllForGraph", IGraphMarkerRepository_RemoveAllForGraph);
        handlers.Add("IGraphMarkerRepository.GetAll", IGraphMarkerRepository_GetAll);
        handlers.Add("IGraphMarkerRepository.GetById", IGraphMarkerRepository_GetById);
        handlers.Add("IGraphMarkerRepository.Add", IGraphMarkerRepository_Add);
        handlers.Add("IGraphMarkerRepository.Update", IGraphMarkerRepository_Update);
        handlers.Add("IGraphMarkerRepository.Remove", IGraphMarkerRepository_Remove);
        handlers.Add("IGraphRepository.UpdateSettings", IGraphRepository_UpdateSettings);
        handlers.Add("IGraphRepository.GetAll", IGraphRepository_GetAll);
        handlers.Add("IGraphRepository.GetById", IGraphRepository_GetById);
        handlers.Add("IGraphRepository.Add", IGraphRepository_Add);
        handlers.Add("IGraphRepository.Update", IGraphRepository_Update);
        handlers.Add("IGraphRepository.Remove", IGraphRepository_Remove);
        handlers.Add("IHomeReportEntryRepository.GetAllForPatient", IHomeReportEntryRepository_GetAllForPatient);
        handlers.Add("IHomeReportEntryRepository.ClearAll", IHomeReportEntryRepository_ClearAll);
        handlers.Add("IHomeReportEntryRepository.CopyToOtherPatient", IHomeReportEntryRepository_CopyToOtherPatient);
        handlers.Add("IHomeReportEntryRepository.InsertAll", IHomeReportEntryRepository_InsertAll);
        handlers.Add("IHomeReportEntryRepository.GetAll", IHomeReportEntryRepository_GetAll);
        handlers.Add("IHomeReportEntryRepository.GetById", IHomeReportEntryRepository_GetById);
        handlers.Add("IHomeReportEntryRepository.Add", IHomeReportEntryRepository_Add);
        handlers.Add("IHomeReportEntryRepository.Update", IHomeReportEntryRepository_Update);
        handlers.Add("IHomeReportEntryRepository.Remove", IHomeReportEntryRepository_Remove);
        // Options have only three keys: GetAll, SaveAll and Save. There is no GetById, Add or
        // Remove entry for them.
        handlers.Add("IOptionRepository.GetAll", IOptionRepository_GetAll);
        handlers.Add("IOptionRepository.SaveAll", IOptionRepository_SaveAll);
        handlers.Add("IOptionRepository.Save", IOptionRepository_Save);
        handlers.Add("IPainTypeRepository.HasSessions", IPainTypeRepository_HasSessions);
        handlers.Add("IPainTypeRepository.GetAll", IPainTypeRepository_GetAll);
        handlers.Add("IPainTypeRepository.GetById", IPainTypeRepository_GetById);
        handlers.Add("IPainTypeRepository.Add", IPainTypeRepository_Add);
        handlers.Add("IPainTypeRepository.Update", IPainTypeRepository_Update);
        handlers.Add("IPainTypeRepository.Remove", IPainTypeRepository_Remove);
        handlers.Add("IPatientRepository.GetDefaultPatient", IPatientRepository_GetDefaultPatient);
        handlers.Add("IPatientRepository.GetNextPatientId", IPatientRepository_GetNextPatientId);
        handlers.Add("IPatientRepository.PatientIdExists", IPatientRepository_PatientIdExists);
        handlers.Add("IPatientRepository.SetDefaultPatient", IPatientRepository_SetDefaultPatient);
        handlers.Add("IPatientRepository.GetAll", IPatientRepository_GetAll);
        handlers.Add("IPatientRepository.GetById", IPatientRepository_GetById);
        handlers.Add("IPatientRepository.Add", IPatientRepository_Add);
        handlers.Add("IPatientRepository.Update", IPatientRepository_Update);
        handlers.Add("IPatientRepository.Remove", IPatientRepository_Remove);
        handlers.Add("IPeriodRepository.GetAllWithAuthors", IPeriodRepository_GetAllWithAuthors);
        handlers.Add("IPeriodRepository.NameExists", IPeriodRepository_NameExists);
        handlers.Add("IPeriodRepository.GetAll", IPeriodRepository_GetAll);
        handlers.Add("IPeriodRepository.GetById", IPeriodRepository_GetById);
        handlers.Add("IPeriodRepository.Add", IPeriodRepository_Add);
        handlers.Add("IPeriodRepository.Update", IPeriodRepository_Update);
        handlers.Add("IPeriodRepository.Remove", IPeriodRepository_Remove);
        handlers.Add("IProgressReportRepository.GetAll", IProgressReportRepository_GetAll);
        handlers.Add("IProgressReportRepository.GetAllForPatient", IProgressReportRepository_GetAllForPatient);
        handlers.Add("IProgressReportRepository.GetSessions", IProgressReportRepository_GetSessions);
        handlers.Add("IProgressReportRepository.GetNextReportNumber", IProgressReportRepository_GetNextReportNumber);
        handlers.Add("IProgressReportRepository.IsSessionInUse", IProgressReportRepository_IsSessionInUse);
        handlers.Add("IProgressReportRepository.Add", IProgressReportRepository_Add);
        handlers.Add("IProgressReportRepository.Update", IProgressReportRepository_Update);
        handlers.Add("IProgressReportRepository.Remove", IProgressReportRepository_Remove);
        handlers.Add("IProgressReportRepository.RemoveAllForPatient", IProgressReportRepository_RemoveAllForPatient);
        handlers.Add("IReferrerRepository.HasProgressReport", IReferrerRepository_HasProgressReport);
        handlers.Add("IReferrerRepository.GetAll", IReferrerRepository_GetAll);
        handlers.Add("IReferrerRepository.GetById", IReferrerRepository_GetById);
        handlers.Add("IReferrerRepository.Add", IReferrerRepository_Add);
        handlers.Add("IReferrerRepository.Update", IReferrerRepository_Update);
        handlers.Add("IReferrerRepository.Remove", IReferrerRepository_Remove);
        handlers.Add("ISavedDeviceRepository.GetByAddress", ISavedDeviceRepository_GetByAddress);
        handlers.Add("ISavedDeviceRepository.GetAll", ISavedDeviceRepository_GetAll);
        handlers.Add("ISavedDeviceRepository.GetById", ISavedDeviceRepository_GetById);
        handlers.Add("ISavedDeviceRepository.Add", ISavedDeviceRepository_Add);
        handlers.Add("ISavedDeviceRepository.Update", ISavedDeviceRepository_Update);
        handlers.Add("ISavedDeviceRepository.Remove", ISavedDeviceRepository_Remove);
        // The session entries include no plain GetAll or GetById key, so a client sending either
        // name gets the KeyNotFoundException from Handle instead of a reply.
        handlers.Add("ISessionRepository.GetAllWithPatients", ISessionRepository_GetAllWithPatients);
        handlers.Add("ISessionRepository.GetAllForPatient", ISessionRepository_GetAllForPatient);
        handlers.Add("ISessionRepository.GetAllDeviceSessionsForPatient", ISessionRepository_GetAllDeviceSessionsForPatient);
        handlers.Add("ISessionRepository.GetAllDeviceSessionsForReport", ISessionRepository_GetAllDeviceSessionsForReport);
        handlers.Add("ISessionRepository.GetNextSessionNumber", ISessionRepository_GetNextSessionNumber);
        handlers.Add("ISessionRepository.GetDefaultConditionId", ISessionRepository_GetDefaultConditionId);
        handlers.Add("ISessionRepository.Add", ISessionRepository_Add);
        handlers.Add("ISessionRepository.Update", ISessionRepository_Update);
        handlers.Add("ISessionRepository.Remove", ISessionRepository_Remove);
        handlers.Add("ISessionRepository.RemoveAllForPatient", ISessionRepository_RemoveAllForPatient);
        handlers.Add("ITemplateRepository.GetAllWithAuthors", ITemplateRepository_GetAllWithAuthors);
        handlers.Add("ITemplateRepository.NameExists", ITemplateRepository_NameExists);
        handlers.Add("ITemplateRepository.GetByName", ITemplateRepository_GetByName);
        handlers.Add("ITemplateRepository.GetAll", ITemplateRepository_GetAll);
        handlers.Add("ITemplateRepository.GetById", ITemplateRepository_GetById);
        handlers.Add("ITemplateRepository.Add", ITemplateRepository_Add);
        handlers.Add("ITemplateRepository.Update", ITemplateRepository_Update);
        handlers.Add("ITemplateRepository.Remove", ITemplateRepository_Remove);
        handlers.Add("IUserRepository.HasAny", IUserRepository_HasAny);
        handlers.Add("IUserRepository.GetByLogin", IUserRepository_GetByLogin);
        handlers.Add("IUserRepository.GetAllWithDeleted", IUserRepository_GetAllWithDeleted);
        handlers.Add("IUserRepository.GetAll", IUserRepository_GetAll);
        handlers.Add("IUserRepository.GetById", IUserRepository_GetById);
        handlers.Add("IUserRepository.Add", IUserRepository_Add);
        handlers.Add("IUserRepository.Update", IUserRepository_Update);
        handlers.Add("IUserRepository.Remove", IUserRepository_Remove);
    }
    /// <summary>
    /// Creates one concrete repository per field, twenty in all. Calling it again replaces every
    /// field with a fresh instance, and later handlers use the new ones. Nothing here opens or
    /// checks any data source, so a failure inside a repository constructor surfaces here rather
    /// than in Handle.
    /// </summary>
    public void Initialize()
    {
        attachmentRepository = new AttachmentRepository();
        conditionRepository = new ConditionRepository();
        deviceReportRepository = new DeviceReportRepository();
        electrodePlacementRepository = new ElectrodePlacementRepository();
        gameSessionRepository = new GameSessionRepository();
        gameStorageRepository = new GameStorageRepository();
        graphIndicatorRepository = new GraphIndicatorRepository();
        graphMarkerRepository = new GraphMarkerRepository();
        graphRepository = new GraphRepository();
        homeReportEntryRepository = new HomeReportEntryRepository();
        optionRepository = new OptionRepository();
        painTypeRepository = new PainTypeRepository();
        patientRepository = new PatientRepository();
        periodRepository = new PeriodRepository();
        progressReportRepository = new ProgressReportRepository();
        referrerRepository = new ReferrerRepository();
        savedDeviceRepository = new SavedDeviceRepository();
        sessionRepository = new SessionRepository();
        templateRepository = new TemplateRepository();
        userRepository = new UserRepository();
    }

    /// <summary>
    /// Looking up an unregistered action throws KeyNotFoundException before any byte is read from
    /// the reader. Exceptions from a handler or a repository pass through unchanged because nothing
    /// here catches them. Every handler writes only after its repository call returns, and each
    /// array handler materializes its sequence before WriteArray starts, so a repository exception
    /// leaves the writer untouched by that handler.
    /// </summary>
    public void Handle(string action, PacketReader reader, PacketWriter writer)
    {
        handlers[action](reader, writer);
    }


    /// <summary>
    /// The whole Session is decoded, not just its Id, so the client must send the complete encoded
    /// session. ToArray runs a lazily built sequence to its end before any output, and an empty
    /// result becomes a zero-length array.
    /// </summary>
    private void IAttachmentRepository_GetAllForSession(PacketReader reader, PacketWriter writer)
    {
        Session session = reader.ReadSession();
        IEnumerable<Attachment> attachments = attachmentRepository.GetAllForSession(session);
        // The lambda's writer.Write(x) overload is chosen at compile time from the element type
        // Attachment. Changing the element type here changes which encoder runs, even though the
        // code looks the same in every array handler.
        writer.WriteArray(attachments.ToArray(), x => writer.Write(x));
    }

    /// <summary>
    /// No reply is written, so the client must not wait for a payload after sending this action.
    /// </summary>
    private void IAttachmentRepository_RemoveAllForSession(PacketReader reader, PacketWriter writer)
    {
        Session session = reader.ReadSession();
        attachmentRepository.RemoveAllForSession(session);
    }

    /// <summary>
    /// The argument is a full Attachment rather than an Id. The returned bytes go through
    /// WriteByteArray, a separate method from the Write overloads used for entities, so the client
    /// must read them with the matching byte-array reader.
    /// </summary>
    private void IAttachmentRepository_GetContents(PacketReader reader, PacketWriter writer)
    {
        Attachment attachment = reader.ReadAttachment();
        byte[] contents = attachmentRepository.GetContents(attachment);
        writer.WriteByteArray(contents);
    }

    private void IAttachmentRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<Attachment> all = attachmentRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    /// <summary>
    /// Reads one Int64 id and writes back whatever the repository returns. This handler makes no
    /// check of its own on a missing record, so the reply depends on what GetById and Write do in
    /// that case.
    /// </summary>
    private void IAttachmentRepository_GetById(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        Attachment attachment = attachmentRepository.GetById(id);
        writer.Write(attachment);
    }

    /// <summary>
    /// Add receives the same object the reader built, and Id is read only after Add returns. Any Id
    /// the repository stores on that object is what the client gets back. If the repository leaves
    /// Id unchanged, the client gets the decoded value instead.
    /// </summary>
    private void IAttachmentRepository_Add(PacketReader reader, PacketWriter writer)
    {
        Attachment attachment = reader.ReadAttachment();
        attachmentRepository.Add(attachment);
        writer.Write(attachment.Id);
    }

    /// <summary>
    /// The entire Attachment is decoded and passed on. Nothing is written back, so success is
    /// signalled only by the absence of an exception.
    /// </summary>
    private void IAttachmentRepository_Update(PacketReader reader, PacketWriter writer)
    {
        Attachment attachment = reader.ReadAttachment();
        attachmentRepository.Update(attachment);
    }

    /// <summary>
    /// Removes by a bare Int64 id. The id is passed on as read, and no reply follows.
    /// </summary>
    private void IAttachmentRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        attachmentRepository.Remove(id);
    }

    /// <summary>
    /// Decodes a full Condition and replies with the bool that the repository returns, written with
    /// the bool overload of Write.
    /// </summary>
    private void IConditionRepository_HasSessions(PacketReader reader, PacketWriter writer)
    {
        Condition condition = reader.ReadCondition();
        bool result = conditionRepository.HasSessions(condition);
        writer.Write(result);
    }

    /// <summary>
    /// Two Conditions are read back to back. The first read becomes the source and the second the
    /// replacement, so the client must write them in that order. Swapping them on either side swaps
    /// their roles in RemoveWithReplace.
    /// </summary>
    private void IConditionRepository_RemoveWithReplace(PacketReader reader, PacketWriter writer)
    {
        Condition sourceCondition = reader.ReadCondition();
        Condition replaceCondition = reader.ReadCondition();
        conditionRepository.RemoveWithReplace(sourceCondition, replaceCondition);
    }

    /// <summary>
    /// Takes no arguments, so the reader is left untouched and the reply is the full list.
    /// </summary>
    private void IConditionRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<Condition> all = conditionRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void IConditionRepository_GetById(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        Condition condition = conditionRepository.GetById(id);
        writer.Write(condition);
    }

    /// <summary>
    /// Same round trip as attachment Add: decode, Add, then reply with Id taken from the object
    /// after the call.
    /// </summary>
    private void IConditionRepository_Add(PacketReader reader, PacketWriter writer)
    {
        Condition condition = reader.ReadCondition();
        conditionRepository.Add(condition);
        writer.Write(condition.Id);
    }

    private void IConditionRepository_Update(PacketReader reader, PacketWriter writer)
    {
        Condition condition = reader.ReadCondition();
        conditionRepository.Update(condition);
    }

    private void IConditionRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        conditionRepository.Remove(id);
    }

    /// <summary>
    /// Uses the same write path as GetAll just below. Any difference between the two replies, such
    /// as attached patient data, comes only from the repository methods.
    /// </summary>
    private void IDeviceReportRepository_GetAllWithPatients(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<DeviceReport> all = deviceReportRepository.GetAllWithPatients();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void IDeviceReportRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<DeviceReport> all = deviceReportRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    /// <summary>
    /// Report lookups by patient decode a whole Patient here, while RemoveAllForPatient further
    /// down takes only an Int64. The client must encode the two differently.
    /// </summary>
    private void IDeviceReportRepository_GetAllForPatient(PacketReader reader, PacketWriter writer)
    {
        Patient patient = reader.ReadPatient();
        IEnumerable<DeviceReport> all = deviceReportRepository.GetAllForPatient(patient);
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    /// <summary>
    /// Takes a DeviceReport and replies with DeviceSession elements, so the element encoder is the
    /// DeviceSession overload of Write, not the report's.
    /// </summary>
    private void IDeviceReportRepository_GetSessions(PacketReader reader, PacketWriter writer)
    {
        DeviceReport report = reader.ReadDeviceReport();
        IEnumerable<DeviceSession> all = deviceReportRepository.GetSessions(report);
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    /// <summary>
    /// The result is an int, so the int overload of Write encodes it. Changing the repository's
    /// return type to long would silently change the reply encoding the client must read.
    /// </summary>
    private void IDeviceReportRepository_GetNextReportNumber(PacketReader reader, PacketWriter writer)
    {
        Patient patient = reader.ReadPatient();
        int result = deviceReportRepository.GetNextReportNumber(patient);
        writer.Write(result);
    }

    /// <summary>
    /// The input is decoded with ReadDeviceSession, not ReadSession, so the client must send the
    /// device-session encoding.
    /// </summary>
    private void IDeviceReportRepository_IsSessionInUse(PacketReader reader, PacketWriter writer)
    {
        DeviceSession session = reader.ReadDeviceSession();
        bool result = deviceReportRepository.IsSessionInUse(session);
        writer.Write(result);
    }

    /// <summary>
    /// Reply is the report's Id after Add returns, read from the same object that the repository
    /// received.
    /// </summary>
    private void IDeviceReportRepository_Add(PacketReader reader, PacketWriter writer)
    {
        DeviceReport report = reader.ReadDeviceReport();
        deviceReportRepository.Add(report);
        writer.Write(report.Id);
    }

    private void IDeviceReportRepository_Update(PacketReader reader, PacketWriter writer)
    {
        DeviceReport report = reader.ReadDeviceReport();
        deviceReportRepository.Update(report);
    }

    private void IDeviceReportRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        deviceReportRepository.Remove(id);
    }

    /// <summary>
    /// The single Int64 is handed to RemoveAllForPatient as is, and no reply is written.
    /// </summary>
    private void IDeviceReportRepository_RemoveAllForPatient(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        deviceReportRepository.RemoveAllForPatient(id);
    }

    /// <summary>
    /// The result is one ElectrodePlacement written with Write, not an array, even though the input
    /// is a whole Session.
    /// </summary>
    private void IElectrodePlacementRepository_GetForSession(PacketReader reader, PacketWriter writer)
    {
        Session session = reader.ReadSession();
        ElectrodePlacement piece = electrodePlacementRepository.GetForSession(session);
        writer.Write(piece);
    }

    /// <summary>
    /// Decodes a full Session and clears by it. The action produces no reply.
    /// </summary>
    private void IElectrodePlacementRepository_RemoveAllForSession(PacketReader reader, PacketWriter writer)
    {
        Session session = reader.ReadSession();
        electrodePlacementRepository.RemoveAllForSession(session);
    }

    private void IElectrodePlacementRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<ElectrodePlacement> all = electrodePlacementRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void IElectrodePlacementRepository_GetById(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        ElectrodePlacement piece = electrodePlacementRepository.GetById(id);
        writer.Write(piece);
    }

    /// <summary>
    /// Decodes the placement, adds it, and replies with its Id as it stands after Add.
    /// </summary>
    private void IElectrodePlacementRepository_Add(PacketReader reader, PacketWriter writer)
    {
        ElectrodePlacement piece = reader.ReadElectrodePlacement();
        electrodePlacementRepository.Add(piece);
        writer.Write(piece.Id);
    }

    private void IElectrodePlacementRepository_Update(PacketReader reader, PacketWriter writer)
    {
        ElectrodePlacement piece = reader.ReadElectrodePlacement();
        electrodePlacementRepository.Update(piece);
    }

    private void IElectrodePlacementRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        electrodePlacementRepository.Remove(id);
    }

    /// <summary>
    /// Game-session lookups key on a bare Int64 patient id, unlike the report handlers that decode
    /// a whole Patient.
    /// </summary>
    private void IGameSessionRepository_GetAllForPatient(PacketReader reader, PacketWriter writer)
    {
        long patientId = reader.ReadInt64();
        IEnumerable<GameSession> all = gameSessionRepository.GetAllForPatient(patientId);
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    /// <summary>
    /// Removes by patient id, and no reply follows.
    /// </summary>
    private void IGameSessionRepository_RemoveAllForPatient(PacketReader reader, PacketWriter writer)
    {
        long patientId = reader.ReadInt64();
        gameSessionRepository.RemoveAllForPatient(patientId);
    }

    /// <summary>
    /// Replies with the int that the repository computes from the patient id. The int overload of
    /// Write fixes the reply encoding.
    /// </summary>
    private void IGameSessionRepository_GetNextSessionNumber(PacketReader reader, PacketWriter writer)
    {
        long patientId = reader.ReadInt64();
        int result = gameSessionRepository.GetNextSessionNumber(patientId);
        writer.Write(result);
    }

    private void IGameSessionRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<GameSession> all = gameSessionRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void IGameSessionRepository_GetById(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        GameSession session = gameSessionRepository.GetById(id);
        writer.Write(session);
    }

    /// <summary>
    /// The game session is decoded in full, added, and its post-Add Id is written back.
    /// </summary>
    private void IGameSessionRepository_Add(PacketReader reader, PacketWriter writer)
    {
        GameSession session = reader.ReadGameSession();
        gameSessionRepository.Add(session);
        writer.Write(session.Id);
    }

    private void IGameSessionRepository_Update(PacketReader reader, PacketWriter writer)
    {
        GameSession session = reader.ReadGameSession();
        gameSessionRepository.Update(session);
    }

    private void IGameSessionRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        gameSessionRepository.Remove(id);
    }

    /// <summary>
    /// Reads a string and then an Int64, in that fixed order. A client that writes the id first
    /// would have its bytes decoded as the string, leaving the stream misaligned for everything
    /// after.
    /// </summary>
    private void IGameStorageRepository_GetByGameAndPatient(PacketReader reader, PacketWriter writer)
    {
        string gameName = reader.ReadString();
        long patientId = reader.ReadInt64();
        GameStorage storage = gameStorageRepository.GetByGameAndPatient(gameName, patientId);
        writer.Write(storage);
    }

    /// <summary>
    /// Clears by patient id only, and writes nothing back.
    /// </summary>
    private void IGameStorageRepository_ClearAll(PacketReader reader, PacketWriter writer)
    {
        long patientId = reader.ReadInt64();
        gameStorageRepository.ClearAll(patientId);
    }

    private void IGameStorageRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<GameStorage> all = gameStorageRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void IGameStorageRepository_GetById(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        GameStorage storage = gameStorageRepository.GetById(id);
        writer.Write(storage);
    }

    /// <summary>
    /// Same Add round trip as the other entities: the reply is the Id on the decoded object after
    /// the repository call.
    /// </summary>
    private void IGameStorageRepository_Add(PacketReader reader, PacketWriter writer)
    {
        GameStorage storage = reader.ReadGameStorage();
        gameStorageRepository.Add(storage);
        writer.Write(storage.Id);
    }

    private void IGameStorageRepository_Update(PacketReader reader, PacketWriter writer)
    {
        GameStorage storage = reader.ReadGameStorage();
        gameStorageRepository.Update(storage);
    }

    private void IGameStorageRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        gameStorageRepository.Remove(id);
    }

    /// <summary>
    /// Keys on a bare Int64 graph id and replies with an array of indicators.
    /// </summary>
    private void IGraphIndicatorRepository_GetAllForGraph(PacketReader reader, PacketWriter writer)
    {
        long graphId = reader.ReadInt64();
        IEnumerable<GraphIndicator> all = graphIndicatorRepository.GetAllForGraph(graphId);
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    /// <summary>
    /// Clears every indicator for the given graph id, with no reply.
    /// </summary>
    private void IGraphIndicatorRepository_RemoveAllForGraph(PacketReader reader, PacketWriter writer)
    {
        long graphId = reader.ReadInt64();
        graphIndicatorRepository.RemoveAllForGraph(graphId);
    }

    private void IGraphIndicatorRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<GraphIndicator> all = graphIndicatorRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void IGraphIndicatorRepository_GetById(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        GraphIndicator indicator = graphIndicatorRepository.GetById(id);
        writer.Write(indicator);
    }

    /// <summary>
    /// Replies with the indicator's Id after Add.
    /// </summary>
    private void IGraphIndicatorRepository_Add(PacketReader reader, PacketWriter writer)
    {
        GraphIndicator indicator = reader.ReadGraphIndicator();
        graphIndicatorRepository.Add(indicator);
        writer.Write(indicator.Id);
    }

    private void IGraphIndicatorRepository_Update(PacketReader reader, PacketWriter writer)
    {
        GraphIndicator indicator = reader.ReadGraphIndicator();
        graphIndicatorRepository.Update(indicator);
    }

    private void IGraphIndicatorRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        graphIndicatorRepository.Remove(id);
    }

    /// <summary>
    /// The Int32 is cast straight to GraphMarkerType. C# accepts any int in such a cast, even one
    /// with no named member, so an unknown value reaches the repository unchanged.
    /// </summary>
    private void IGraphMarkerRepository_GetCommonComments(PacketReader reader, PacketWriter writer)
    {
        GraphMarkerType type = (GraphMarkerType)reader.ReadInt32();
        IEnumerable<string> all = graphMarkerRepository.GetCommonComments(type);
        // The cast routes each string to BinaryWriter's own Write(string), which writes a length
        // prefix and then the encoded characters, instead of to any PacketWriter overload. The
        // client must decode each element the same way.
        writer.WriteArray(all.ToArray(), x => ((System.IO.BinaryWriter)writer).Write(x));
    }

    /// <summary>
    /// Marker lookups key on a bare Int64 graph id, like the indicator handlers.
    /// </summary>
    private void IGraphMarkerRepository_GetAllForGraph(PacketReader reader, PacketWriter writer)
    {
        long graphId = reader.ReadInt64();
        IEnumerable<GraphMarker> all = graphMarkerRepository.GetAllForGraph(graphId);
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void IGraphMarkerRepository_RemoveAllForGraph(PacketReader reader, PacketWriter writer)
    {
        long graphId = reader.ReadInt64();
        graphMarkerRepository.RemoveAllForGraph(graphId);
    }

    private void IGraphMarkerRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<GraphMarker> all = graphMarkerRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void IGraphMarkerRepository_GetById(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        GraphMarker indicator = graphMarkerRepository.GetById(id);
        writer.Write(indicator);
    }

    /// <summary>
    /// Decodes a GraphMarker, adds it, and replies with its Id after the call.
    /// </summary>
    private void IGraphMarkerRepository_Add(PacketReader reader, PacketWriter writer)
    {
        GraphMarker indicator = reader.ReadGraphMarker();
        graphMarkerRepository.Add(indicator);
        writer.Write(indicator.Id);
    }

    private void IGraphMarkerRepository_Update(PacketReader reader, PacketWriter writer)
    {
        GraphMarker indicator = reader.ReadGraphMarker();
        graphMarkerRepository.Update(indicator);
    }

    private void IGraphMarkerRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        graphMarkerRepository.Remove(id);
    }

    /// <summary>
    /// Reads the graph id first and then the GraphSettings. Only the settings for that id are
    /// handed on, and no reply is written.
    /// </summary>
    private void IGraphRepository_UpdateSettings(PacketReader reader, PacketWriter writer)
    {
        long graphId = reader.ReadInt64();
        GraphSettings settings = reader.ReadGraphSettings();
        graphRepository.UpdateSettings(graphId, settings);
    }

    private void IGraphRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<Graph> all = graphRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void IGraphRepository_GetById(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        Graph graph = graphRepository.GetById(id);
        writer.Write(graph);
    }

    /// <summary>
    /// The graph is decoded in full, added, and its post-Add Id is returned.
    /// </summary>
    private void IGraphRepository_Add(PacketReader reader, PacketWriter writer)
    {
        Graph graph = reader.ReadGraph();
        graphRepository.Add(graph);
        writer.Write(graph.Id);
    }

    private void IGraphRepository_Update(PacketReader reader, PacketWriter writer)
    {
        Graph graph = reader.ReadGraph();
        graphRepository.Update(graph);
    }

    private void IGraphRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        graphRepository.Remove(id);
    }

    /// <summary>
    /// Keys on a bare Int64 patient id and replies with an array of entries.
    /// </summary>
    private void IHomeReportEntryRepository_GetAllForPatient(PacketReader reader, PacketWriter writer)
    {
        long patientId = reader.ReadInt64();
        IEnumerable<HomeReportEntry> all = homeReportEntryRepository.GetAllForPatient(patientId);
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    /// <summary>
    /// Clears every entry for the patient id, with no reply.
    /// </summary>
    private void IHomeReportEntryRepository_ClearAll(PacketReader reader, PacketWriter writer)
    {
        long patientId = reader.ReadInt64();
        homeReportEntryRepository.ClearAll(patientId);
    }

    /// <summary>
    /// Two Patients are read in sequence. The first read is the source and the second is the
    /// destination, so the client's write order decides which patient's entries are copied to
    /// which.
    /// </summary>
    private void IHomeReportEntryRepository_CopyToOtherPatient(PacketReader reader, PacketWriter writer)
    {
        Patient sourcePatient = reader.ReadPatient();
        Patient destinationPatient = reader.ReadPatient();
        homeReportEntryRepository.CopyToOtherPatient(sourcePatient, destinationPatient);
    }

    /// <summary>
    /// ReadArray calls the factory once for each element, and each call decodes one entry from the
    /// same reader in sequence. The whole array is built before InsertAll runs, and an empty array
    /// is passed on as empty.
    /// </summary>
    private void IHomeReportEntryRepository_InsertAll(PacketReader reader, PacketWriter writer)
    {
        HomeReportEntry[] entries = reader.ReadArray(() => reader.ReadHomeReportEntry());
        homeReportEntryRepository.InsertAll(entries);
    }

    private void IHomeReportEntryRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<HomeReportEntry> all = homeReportEntryRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void IHomeReportEntryRepository_GetById(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        HomeReportEntry entry = homeReportEntryRepository.GetById(id);
        writer.Write(entry);
    }

    /// <summary>
    /// Replies with the entry's Id as it stands after Add.
    /// </summary>
    private void IHomeReportEntryRepository_Add(PacketReader reader, PacketWriter writer)
    {
        HomeReportEntry entry = reader.ReadHomeReportEntry();
        homeReportEntryRepository.Add(entry);
        writer.Write(entry.Id);
    }

    private void IHomeReportEntryRepository_Update(PacketReader reader, PacketWriter writer)
    {
        HomeReportEntry entry = reader.ReadHomeReportEntry();
        homeReportEntryRepository.Update(entry);
    }

    private void IHomeReportEntryRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        homeReportEntryRepository.Remove(id);
    }

    /// <summary>
    /// Takes no arguments and replies with every option as an array.
    /// </summary>
    private void IOptionRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<Option> all = optionRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    /// <summary>
    /// The options are decoded into an array first and then handed to SaveAll as one batch. No
    /// reply follows.
    /// </summary>
    private void IOptionRepository_SaveAll(PacketReader reader, PacketWriter writer)
    {
        Option[] options = reader.ReadArray(() => reader.ReadOption());
        optionRepository.SaveAll(options);
    }

    /// <summary>
    /// Saves a single decoded option. There is no reply, so only an exception tells the caller that
    /// it failed.
    /// </summary>
    private void IOptionRepository_Save(PacketReader reader, PacketWriter writer)
    {
        Option option = reader.ReadOption();
        optionRepository.Save(option);
    }

    /// <summary>
    /// var resolves to whatever ReadPainType returns, and the repository's HasSessions result is
    /// written as a bool.
    /// </summary>
    private void IPainTypeRepository_HasSessions(PacketReader reader, PacketWriter writer)
    {
        var painType = reader.ReadPainType();
        bool hasSessions = painTypeRepository.HasSessions(painType);
        writer.Write(hasSessions);
    }

    private void IPainTypeRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<PainType> all = painTypeRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void IPainTypeRepository_GetById(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        PainType indicator = painTypeRepository.GetById(id);
        writer.Write(indicator);
    }

    /// <summary>
    /// Decodes a PainType, adds it, and replies with its Id after Add.
    /// </summary>
    private void IPainTypeRepository_Add(PacketReader reader, PacketWriter writer)
    {
        PainType indicator = reader.ReadPainType();
        painTypeRepository.Add(indicator);
        writer.Write(indicator.Id);
    }

    private void IPainTypeRepository_Update(PacketReader reader, PacketWriter writer)
    {
        PainType indicator = reader.ReadPainType();
        painTypeRepository.Update(indicator);
    }

    private void IPainTypeRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        painTypeRepository.Remove(id);
    }

    /// <summary>
    /// Reads nothing from the reader and writes the single patient that the repository returns.
    /// </summary>
    private void IPatientRepository_GetDefaultPatient(PacketReader reader, PacketWriter writer)
    {
        Patient patient = patientRepository.GetDefaultPatient();
        writer.Write(patient);
    }

    /// <summary>
    /// The next id is an int, encoded with the int overload of Write, while patient Ids elsewhere
    /// travel as Int64.
    /// </summary>
    private void IPatientRepository_GetNextPatientId(PacketReader reader, PacketWriter writer)
    {
        int result = patientRepository.GetNextPatientId();
        writer.Write(result);
    }

    /// <summary>
    /// Reads the string id and then the Int64 ignoreId, and passes both on. The client must write
    /// them in that order, and the reply is a single bool.
    /// </summary>
    private void IPatientRepository_PatientIdExists(PacketReader reader, PacketWriter writer)
    {
        string patientId = reader.ReadString();
        long ignoreId = reader.ReadInt64();
        bool result = patientRepository.PatientIdExists(patientId, ignoreId);
        writer.Write(result);
    }

    /// <summary>
    /// A whole Patient is decoded and handed on. The action produces no reply.
    /// </summary>
    private void IPatientRepository_SetDefaultPatient(PacketReader reader, PacketWriter writer)
    {
        Patient patient = reader.ReadPatient();
        patientRepository.SetDefaultPatient(patient);
    }

    private void IPatientRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<Patient> all = patientRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void IPatientRepository_GetById(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        Patient patient = patientRepository.GetById(id);
        writer.Write(patient);
    }

    /// <summary>
    /// Replies with the patient's Id taken after Add, from the object the repository received.
    /// </summary>
    private void IPatientRepository_Add(PacketReader reader, PacketWriter writer)
    {
        Patient patient = reader.ReadPatient();
        patientRepository.Add(patient);
        writer.Write(patient.Id);
    }

    private void IPatientRepository_Update(PacketReader reader, PacketWriter writer)
    {
        Patient patient = reader.ReadPatient();
        patientRepository.Update(patient);
    }

    private void IPatientRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        patientRepository.Remove(id);
    }

    /// <summary>
    /// Takes no arguments and uses the same write path as GetAll just below. Any difference in the
    /// reply comes only from the repository.
    /// </summary>
    private void IPeriodRepository_GetAllWithAuthors(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<Period> all = periodRepository.GetAllWithAuthors();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    /// <summary>
    /// Reads one string and replies with the bool from NameExists.
    /// </summary>
    private void IPeriodRepository_NameExists(PacketReader reader, PacketWriter writer)
    {
        string conditionName = reader.ReadString();
        bool result = periodRepository.NameExists(conditionName);
        writer.Write(result);
    }

    private void IPeriodRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<Period> all = periodRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void IPeriodRepository_GetById(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        Period condition = periodRepository.GetById(id);
        writer.Write(condition);
    }

    /// <summary>
    /// Decodes the period, adds it, and replies with its Id after the call.
    /// </summary>
    private void IPeriodRepository_Add(PacketReader reader, PacketWriter writer)
    {
        Period condition = reader.ReadPeriod();
        periodRepository.Add(condition);
        writer.Write(condition.Id);
    }

    private void IPeriodRepository_Update(PacketReader reader, PacketWriter writer)
    {
        Period condition = reader.ReadPeriod();
        periodRepository.Update(condition);
    }

    private void IPeriodRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        periodRepository.Remove(id);
    }

    private void IProgressReportRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<ProgressReport> all = progressReportRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    /// <summary>
    /// Decodes a whole Patient rather than an id and replies with an array of that patient's
    /// progress reports.
    /// </summary>
    private void IProgressReportRepository_GetAllForPatient(PacketReader reader, PacketWriter writer)
    {
        Patient patient = reader.ReadPatient();
        IEnumerable<ProgressReport> all = progressReportRepository.GetAllForPatient(patient);
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    /// <summary>
    /// Takes a ProgressReport and replies with WorkRestSession elements, so the element encoder is
    /// the WorkRestSession overload of Write.
    /// </summary>
    private void IProgressReportRepository_GetSessions(PacketReader reader, PacketWriter writer)
    {
        ProgressReport report = reader.ReadProgressReport();
        IEnumerable<WorkRestSession> all = progressReportRepository.GetSessions(report);
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    /// <summary>
    /// Replies with an int computed by the repository from the decoded Patient, encoded with the
    /// int overload of Write.
    /// </summary>
    private void IProgressReportRepository_GetNextReportNumber(PacketReader reader, PacketWriter writer)
    {
        Patient patient = reader.ReadPatient();
        int result = progressReportRepository.GetNextReportNumber(patient);
        writer.Write(result);
    }

    /// <summary>
    /// Decodes its input with ReadWorkRestSession, a different encoding from the device sessions
    /// used by the device-report handlers.
    /// </summary>
    private void IProgressReportRepository_IsSessionInUse(PacketReader reader, PacketWriter writer)
    {
        WorkRestSession session = reader.ReadWorkRestSession();
        bool result = progressReportRepository.IsSessionInUse(session);
        writer.Write(result);
    }

    private void IProgressReportRepository_Add(PacketReader reader, PacketWriter writer)
    {
        ProgressReport report = reader.ReadProgressReport();
        progressReportRepository.Add(report);
        writer.Write(report.Id);
    }

    private void IProgressReportRepository_Update(PacketReader reader, PacketWriter writer)
    {
        ProgressReport report = reader.ReadProgressReport();
        progressReportRepository.Update(report);
    }

    private void IProgressReportRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        progressReportRepository.Remove(id);
    }

    /// <summary>
    /// Passes the single Int64 on to RemoveAllForPatient, mirroring the device-report handler
    /// above. No reply is written.
    /// </summary>
    private void IProgressReportRepository_RemoveAllForPatient(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        progressReportRepository.RemoveAllForPatient(id);
    }

    /// <summary>
    /// Decodes a whole Referrer and replies with the bool from HasProgressReport.
    /// </summary>
    private void IReferrerRepository_HasProgressReport(PacketReader reader, PacketWriter writer)
    {
        Referrer referrer = reader.ReadReferrer();
        bool hasProgressReport = referrerRepository.HasProgressReport(referrer);
        writer.Write(hasProgressReport);
    }

    private void IReferrerRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<Referrer> all = referrerRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void IReferrerRepository_GetById(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        Referrer indicator = referrerRepository.GetById(id);
        writer.Write(indicator);
    }

    /// <summary>
    /// Decodes the referrer, adds it, and replies with its Id after Add.
    /// </summary>
    private void IReferrerRepository_Add(PacketReader reader, PacketWriter writer)
    {
        Referrer indicator = reader.ReadReferrer();
        referrerRepository.Add(indicator);
        writer.Write(indicator.Id);
    }

    private void IReferrerRepository_Update(PacketReader reader, PacketWriter writer)
    {
        Referrer indicator = reader.ReadReferrer();
        referrerRepository.Update(indicator);
    }

    private void IReferrerRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        referrerRepository.Remove(id);
    }

    /// <summary>
    /// The address is read as an unsigned 64-bit value, so the client must encode it with the
    /// matching unsigned write. It goes to the repository unchanged, and the one device returned is
    /// written back.
    /// </summary>
    private void ISavedDeviceRepository_GetByAddress(PacketReader reader, PacketWriter writer)
    {
        ulong deviceAddress = reader.ReadUInt64();
        SavedDevice an = savedDeviceRepository.GetByAddress(deviceAddress);
        writer.Write(an);
    }

    private void ISavedDeviceRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<SavedDevice> all = savedDeviceRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void ISavedDeviceRepository_GetById(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        SavedDevice channel = savedDeviceRepository.GetById(id);
        writer.Write(channel);
    }

    /// <summary>
    /// Replies with the saved device's Id after Add.
    /// </summary>
    private void ISavedDeviceRepository_Add(PacketReader reader, PacketWriter writer)
    {
        SavedDevice channel = reader.ReadSavedDevice();
        savedDeviceRepository.Add(channel);
        writer.Write(channel.Id);
    }

    private void ISavedDeviceRepository_Update(PacketReader reader, PacketWriter writer)
    {
        SavedDevice channel = reader.ReadSavedDevice();
        savedDeviceRepository.Update(channel);
    }

    private void ISavedDeviceRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        savedDeviceRepository.Remove(id);
    }

    /// <summary>
    /// Takes no arguments and replies with the full session array, including whatever patient data
    /// the repository attaches.
    /// </summary>
    private void ISessionRepository_GetAllWithPatients(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<Session> all = sessionRepository.GetAllWithPatients();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void ISessionRepository_GetAllForPatient(PacketReader reader, PacketWriter writer)
    {
        long patientId = reader.ReadInt64();
        IEnumerable<Session> all = sessionRepository.GetAllForPatient(patientId);
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    /// <summary>
    /// Keys on a bare Int64 patient id and replies with DeviceSession elements rather than Session
    /// elements.
    /// </summary>
    private void ISessionRepository_GetAllDeviceSessionsForPatient(PacketReader reader, PacketWriter writer)
    {
        long patientId = reader.ReadInt64();
        IEnumerable<DeviceSession> all = sessionRepository.GetAllDeviceSessionsForPatient(patientId);
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    /// <summary>
    /// The Int64 here is a report id, not a patient id. It is passed straight to the repository,
    /// and the reply holds DeviceSession elements.
    /// </summary>
    private void ISessionRepository_GetAllDeviceSessionsForReport(PacketReader reader, PacketWriter writer)
    {
        long reportId = reader.ReadInt64();
        IEnumerable<DeviceSession> all = sessionRepository.GetAllDeviceSessionsForReport(reportId);
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    /// <summary>
    /// Replies with an int session number for the patient id, encoded with the int overload of
    /// Write.
    /// </summary>
    private void ISessionRepository_GetNextSessionNumber(PacketReader reader, PacketWriter writer)
    {
        long patientId = reader.ReadInt64();
        int result = sessionRepository.GetNextSessionNumber(patientId);
        writer.Write(result);
    }

    /// <summary>
    /// Unlike the session-number handler above, the result is a long, so the long overload of Write
    /// encodes it and the client must read it as a 64-bit value.
    /// </summary>
    private void ISessionRepository_GetDefaultConditionId(PacketReader reader, PacketWriter writer)
    {
        long patientId = reader.ReadInt64();
        long result = sessionRepository.GetDefaultConditionId(patientId);
        writer.Write(result);
    }

    /// <summary>
    /// Decodes the session, adds it, and replies with its Id after Add.
    /// </summary>
    private void ISessionRepository_Add(PacketReader reader, PacketWriter writer)
    {
        Session session = reader.ReadSession();
        sessionRepository.Add(session);
        writer.Write(session.Id);
    }

    private void ISessionRepository_Update(PacketReader reader, PacketWriter writer)
    {
        Session session = reader.ReadSession();
        sessionRepository.Update(session);
    }

    /// <summary>
    /// This Remove decodes a whole Session instead of reading an Int64 id, unlike every other
    /// Remove handler here. Clients must send the full encoding.
    /// </summary>
    private void ISessionRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        Session session = reader.ReadSession();
        sessionRepository.Remove(session);
    }

    /// <summary>
    /// Removes by a bare Int64 patient id, with no reply.
    /// </summary>
    private void ISessionRepository_RemoveAllForPatient(PacketReader reader, PacketWriter writer)
    {
        long patientId = reader.ReadInt64();
        sessionRepository.RemoveAllForPatient(patientId);
    }

    private void ITemplateRepository_GetAllWithAuthors(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<Template> all = templateRepository.GetAllWithAuthors();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    /// <summary>
    /// Reads one string and replies with the bool from NameExists.
    /// </summary>
    private void ITemplateRepository_NameExists(PacketReader reader, PacketWriter writer)
    {
        string name = reader.ReadString();
        bool result = templateRepository.NameExists(name);
        writer.Write(result);
    }

    /// <summary>
    /// Looks up a template by the decoded string and writes the result as one template.
    /// </summary>
    private void ITemplateRepository_GetByName(PacketReader reader, PacketWriter writer)
    {
        string name = reader.ReadString();
        Template template = templateRepository.GetByName(name);
        writer.Write(template);
    }

    private void ITemplateRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<Template> all = templateRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void ITemplateRepository_GetById(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        Template template = templateRepository.GetById(id);
        writer.Write(template);
    }

    /// <summary>
    /// Replies with the template's Id after Add.
    /// </summary>
    private void ITemplateRepository_Add(PacketReader reader, PacketWriter writer)
    {
        Template template = reader.ReadTemplate();
        templateRepository.Add(template);
        writer.Write(template.Id);
    }

    private void ITemplateRepository_Update(PacketReader reader, PacketWriter writer)
    {
        Template template = reader.ReadTemplate();
        templateRepository.Update(template);
    }

    private void ITemplateRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        templateRepository.Remove(id);
    }

    /// <summary>
    /// Reads no arguments and replies with a single bool.
    /// </summary>
    private void IUserRepository_HasAny(PacketReader reader, PacketWriter writer)
    {
        bool result = userRepository.HasAny();
        writer.Write(result);
    }

    /// <summary>
    /// Reads the login string and writes the user that the repository returns. Any lookup rules,
    /// such as case handling, belong to GetByLogin.
    /// </summary>
    private void IUserRepository_GetByLogin(PacketReader reader, PacketWriter writer)
    {
        string login = reader.ReadString();
        User result = userRepository.GetByLogin(login);
        writer.Write(result);
    }

    /// <summary>
    /// Uses the same array encoding as GetAll below. Which users each reply includes is decided
    /// only by the two repository methods.
    /// </summary>
    private void IUserRepository_GetAllWithDeleted(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<User> all = userRepository.GetAllWithDeleted();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void IUserRepository_GetAll(PacketReader reader, PacketWriter writer)
    {
        IEnumerable<User> all = userRepository.GetAll();
        writer.WriteArray(all.ToArray(), x => writer.Write(x));
    }

    private void IUserRepository_GetById(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        User user = userRepository.GetById(id);
        writer.Write(user);
    }

    /// <summary>
    /// Decodes the user, adds it, and replies with its Id as it stands after Add.
    /// </summary>
    private void IUserRepository_Add(PacketReader reader, PacketWriter writer)
    {
        User user = reader.ReadUser();
        userRepository.Add(user);
        writer.Write(user.Id);
    }

    private void IUserRepository_Update(PacketReader reader, PacketWriter writer)
    {
        User user = reader.ReadUser();
        userRepository.Update(user);
    }

    /// <summary>
    /// Removes by a bare Int64 id, like most Remove handlers, and writes no reply.
    /// </summary>
    private void IUserRepository_Remove(PacketReader reader, PacketWriter writer)
    {
        long id = reader.ReadInt64();
        userRepository.Remove(id);
    }
}
}
