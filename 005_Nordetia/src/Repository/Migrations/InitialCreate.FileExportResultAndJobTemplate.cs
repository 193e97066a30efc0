/*
 * Builds and removes the first two tables of the database behind NordetiaDataContext. Entity
 * Framework Core's migration runner finds this class through the DbContext and Migration
 * attributes, and the timestamp at the start of the migration id places it among the other
 * migrations of that context. Up creates FileExportResult and JobTemplate, each keyed by a Guid
 * Id, and Down drops both. The migration declares no foreign key, index or other link between the
 * two tables, so the order of the two calls in Up and in Down carries no dependency.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Nordetia.Repository;

namespace Nordetia.Repository.Migrations
{
    [DbContext(typeof(NordetiaDataContext))]
    [Migration("20181015210408_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Runs when the database is moved forward past this migration, and the two CreateTable
        /// calls become CREATE TABLE statements for the configured provider. Each column's nullable
        /// flag decides NULL or NOT NULL. For example, GeneratedOn, Status and DocSizeInBytes in
        /// FileExportResult must be supplied on every insert, while StartedOn and CompletedOn may
        /// be left empty.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Binary KeyHash and DocumentHash columns sit beside text KeyHashString and
            // DocumentHashString columns typed char(32) with maxLength 32, and all four are NOT
            // NULL, so a row cannot be inserted without them. ExportTemplateId and JobTemplateId
            // are NOT NULL Guids with no foreign key, so values with no matching JobTemplate row
            // are accepted. DocumentSize is an int, capped at 2,147,483,647, while DocSizeInBytes
            // is a long. String columns without a type get the provider's default string mapping,
            // because no length is set for them.
            migrationBuilder.CreateTable(
                name: "FileExportResult",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    ExportTemplateId = table.Column<Guid>(nullable: false),
                    JobTemplateId = table.Column<Guid>(nullable: false),
                    GeneratedOn = table.Column<DateTime>(nullable: false),
                    Status = table.Column<int>(nullable: false),
                    StatusMessage = table.Column<string>(nullable: true),
                    StartedOn = table.Column<DateTime>(nullable: true),
                    WorkerMachineId = table.Column<string>(nullable: true),
                    WorkerMachineHostName = table.Column<string>(nullable: true),
                    WorkerMachineOs = table.Column<string>(nullable: true),
                    WorkerMachineProcessorCount = table.Column<int>(nullable: true),
                    WorkerMachineAppVersion = table.Column<string>(nullable: true),
                    WorkerMachineIp = table.Column<string>(nullable: true),
                    CompletedOn = table.Column<DateTime>(nullable: true),
                    MessageProcessingKey = table.Column<string>(nullable: true),
                    StartProcessingRequested = table.Column<DateTime>(nullable: true),
                    StartProcessingKey = table.Column<Guid>(nullable: true),
                    StartProcessingCompleted = table.Column<DateTime>(nullable: true),
                    StartProcessingOwner = table.Column<string>(nullable: true),
                    LastTemplateModificationOn = table.Column<DateTime>(nullable: true),
                    LastJobModificationOn = table.Column<DateTime>(nullable: true),
                    LastDataModificationOn = table.Column<DateTime>(nullable: true),
                    LastExportTemplateModificationOn = table.Column<DateTime>(nullable: true),
                    RetryGenerateDocumentCount = table.Column<int>(nullable: true),
                    IsCacheHit = table.Column<bool>(nullable: true),
                    GenerateDocumentCount = table.Column<int>(nullable: true),
                    ExportTemplateName = table.Column<string>(nullable: true),
                    GenerateDocumentProcessingSeconds = table.Column<double>(nullable: true),
                    PageCount = table.Column<int>(nullable: true),
                    EndGenerateDocumentUtc = table.Column<DateTime>(nullable: true),
                    GenerateDocumentException = table.Column<string>(nullable: true),
                    StartGenerateDocumentUtc = table.Column<DateTime>(nullable: true),
                    DocumentSize = table.Column<int>(nullable: true),
                    KeyHash = table.Column<byte[]>(nullable: false),
                    KeyHashString = table.Column<string>(type: "char(32)", maxLength: 32, nullable: false),
                    SerializedKey = table.Column<string>(nullable: true),
                    DocumentCreated = table.Column<DateTime>(nullable: false),
                    OutputData = table.Column<string>(nullable: true),
                    DocumentHash = table.Column<byte[]>(nullable: false),
                    DocumentHashString = table.Column<string>(type: "char(32)", maxLength: 32, nullable: false),
                    DocFileName = table.Column<string>(nullable: true),
                    DocSizeInBytes = table.Column<long>(nullable: false),
                    RetryGenerateStartedOn = table.Column<DateTime>(nullable: true)
                },
                constraints: table =>
                {
                    // Id is the only constrained column, and it must be unique and non-null. No
                    // identity or default value is declared for it, so each insert has to carry
                    // its Guid. PK_FileExportResult is the constraint name the database will
                    // report on a duplicate key.
                    table.PrimaryKey("PK_FileExportResult", x => x.Id);
                });

            // Flag columns such as IsActive, GenerateDocument, IsCacheable and RunComplete are NOT
            // NULL bools, so every insert must state them. The Notify columns, the lock columns
            // (LockedOn, LockedId, LockedMachine, LockedApp) and the schedule columns
            // (CronScheduleSetting, LastScheduledRun, NextScheduledRun) are all nullable.
            // ClearCachedDocumentKeyHash and ClearCachedDocumentKeyHashString follow the same NOT
            // NULL binary plus char(32) text pairing as the hash columns of FileExportResult.
            // ExportTemplateId, the Reserved Guids and the DataConnector Guids are NOT NULL but
            // have no foreign key, so the database stores whatever value is given. LastFileSize is
            // an int, so it cannot exceed 2,147,483,647.
            migrationBuilder.CreateTable(
                name: "JobTemplate",
                columns: table => new
                {
                    Id = table.Column<Guid>(nullable: false),
                    CreatedOn = table.Column<DateTime>(nullable: false),
                    ExportTemplateId = table.Column<Guid>(nullable: false),
                    LastModified = table.Column<DateTime>(nullable: false),
                    Name = table.Column<string>(nullable: true),
                    Description = table.Column<string>(nullable: true),
                    TemplateData = table.Column<string>(nullable: true),
                    SortOrder = table.Column<int>(nullable: false),
                    ClearCachedDocumentKeyHash = table.Column<byte[]>(nullable: false),
                    ClearCachedDocumentKeyHashString = table.Column<string>(type: "char(32)", maxLength: 32, nullable: false),
                    LastClearCachedDocuments = table.Column<DateTime>(nullable: true),
                    FileExportResultsHash = table.Column<string>(nullable: true),
                    PageCount = table.Column<int>(nullable: true),
                    EndGenerateDocumentUtc = table.Column<DateTime>(nullable: true),
                    GenerateDocumentException = table.Column<string>(nullable: true),
                    StartGenerateDocumentUtc = table.Column<DateTime>(nullable: true),
                    DocumentSize = table.Column<int>(nullable: true),
                    DeletedOn = table.Column<DateTime>(nullable: true),
                    IsReservedName = table.Column<bool>(nullable: false),
                    ReservedDocumentId = table.Column<Guid>(nullable: false),
                    ReservedTypeId = table.Column<Guid>(nullable: false),
                    ReservedResultId = table.Column<Guid>(nullable: false),
                    ResultType = table.Column<int>(nullable: false),
                    StaticResult = table.Column<string>(nullable: true),
                    ResultVariable = table.Column<string>(nullable: true),
                    GenerateDocument = table.Column<bool>(nullable: false),
                    FileName = table.Column<string>(nullable: true),
                    LockItemList = table.Column<bool>(nullable: false),
                    ExcludeFileNameSearch = table.Column<bool>(nullable: false),
                    IsCacheable = table.Column<bool>(nullable: false),
                    AdvancedCache = table.Column<bool>(nullable: false),
                    CacheStoreHours = table.Column<int>(nullable: true),
                    StaleWarningMinutes = table.Column<int>(nullable: true),
                    CreateType = table.Column<int>(nullable: false),
                    TriggerName = table.Column<string>(nullable: true),
                    MonitorDependencies = table.Column<bool>(nullable: false),
                    ExecutionSequence = table.Column<int>(nullable: false),
                    TriggerProcessOrder = table.Column<int>(nullable: true),
                    CronScheduleSetting = table.Column<string>(nullable: true),
                    ScheduleDefinition = table.Column<string>(nullable: true),
                    LastScheduledRun = table.Column<DateTime>(nullable: true),
                    NextScheduledRun = table.Column<DateTime>(nullable: true),
                    LockedOn = table.Column<DateTime>(nullable: true),
                    LockedId = table.Column<Guid>(nullable: true),
                    LockedMachine = table.Column<string>(nullable: true),
                    LockedApp = table.Column<string>(nullable: true),
                    IsActive = table.Column<bool>(nullable: false),
                    SetupComplete = table.Column<bool>(nullable: false),
                    AutoTest = table.Column<bool>(nullable: false),
                    LocalNotifyEmail = table.Column<bool>(nullable: false),
                    LocalNotifyAlert = table.Column<bool>(nullable: false),
                    NotifyTo = table.Column<string>(nullable: true),
                    NotifyFrom = table.Column<string>(nullable: true),
                    NotifyCc = table.Column<string>(nullable: true),
                    NotifyBcc = table.Column<string>(nullable: true),
                    NotifySubject = table.Column<string>(nullable: true),
                    NotifyMessage = table.Column<string>(nullable: true),
                    CreateRun = table.Column<DateTime>(nullable: true),
                    StartRun = table.Column<DateTime>(nullable: true),
                    EndRun = table.Column<DateTime>(nullable: true),
                    LockFileOnFailure = table.Column<bool>(nullable: false),
                    SelectRecordCount = table.Column<int>(nullable: false),
                    LastRunRecordCount = table.Column<int>(nullable: false),
                    LastPageCount = table.Column<int>(nullable: false),
                    LastFileSize = table.Column<int>(nullable: false),
                    LastRunMessage = table.Column<string>(nullable: true),
                    WorkerMessageProcessingKey = table.Column<string>(nullable: true),
                    RunComplete = table.Column<bool>(nullable: false),
                    SaveAfter = table.Column<bool>(nullable: false),
                    PurgeAfterDays = table.Column<int>(nullable: true),
                    MonitorForDataChanges = table.Column<bool>(nullable: false),
                    DataConnectorSourceId = table.Column<Guid>(nullable: false),
                    DataConnectorOutputSourceId = table.Column<Guid>(nullable: false),
                    TriggerFileBackup = table.Column<bool>(nullable: false),
                    BackupStatus = table.Column<string>(nullable: true),
                    BackupComplete = table.Column<DateTime>(nullable: true),
                    WatchFolder = table.Column<string>(nullable: true),
                    TriggerFolder = table.Column<string>(nullable: true),
                    TriggerThreads = table.Column<int>(nullable: false),
                    FileBackups = table.Column<string>(nullable: true),
                    DataProcessingFolder = table.Column<string>(nullable: true),
                    BatchDocumentFolder = table.Column<string>(nullable: true)
                },
                constraints: table =>
                {
                    // Only Id is constrained here. Name and FileName have no unique index, so two
                    // rows with the same Name or FileName are accepted.
                    table.PrimaryKey("PK_JobTemplate", x => x.Id);
                });
        }

        /// <summary>
        /// Runs when the database is rolled back to before this migration, for example when
        /// updating to migration 0. It removes both tables together with all their rows, and
        /// nothing is copied aside first.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping FileExportResult first is not forced by any constraint in this migration,
            // since neither table references the other.
            migrationBuilder.DropTable(
                name: "FileExportResult");

            // After this drop the database holds neither table, as before Up ran. Running Up again
            // recreates both tables empty.
            migrationBuilder.DropTable(
                name: "JobTemplate");
        }
    }
}
