namespace Nordetia.Repository.Models;

/// <summary>
/// Members are numbered implicitly, so removing or reordering one, including the obsolete entry,
/// shifts every value after it.
/// </summary>
public enum JobType
{
    LibraryScan = 0,
    JalroliaImport,
    GoogleTakeoutImport,
    UpdateCheck,
    [Obsolete("replaced with Scheduled Events system")]
    LicenseExpiryReminder,
    SystemMaintenance,
    ScheduledEventHandling,
    UpgradeFaceTemplates,
    UpdateSavedForLaterPersonId
}

public enum ImageFileType
{
    Unsupported = 0,
    Jpeg,
    Png,
    Tiff,
    Heic,
    Raw,
    Video,
    BMP,
    Tga,
    Gif,
    Webp
}

public enum NordetiaImageStatus
{
    Normal = 0,
    Hidden,
    Removed
}

public enum PersonNameFormat
{
    AsIs = 0,
    LastNameFirst
}

/// <summary>
/// Who/what assigned a person to a face
/// </summary>
public enum FaceSource
{
    Unspecified = 0,
    /// <summary>
    /// Automatically imported by LR, WLPA
    /// </summary>
    ImportedFace,
    /// <summary>
    /// Automatically Detected
    /// </summary>
    ARFaceRecLib,
    /// <summary>
    /// Manually assigned by a NORDETIA user
    /// </summary>
    Manual
}

public enum PersonIdentificationStatus
{
    NotIdentified = 0,
    Identified
}

/// <summary>
/// Numbering starts at 0 and follows declaration order; add new members only at the end.
/// </summary>
public enum ScheduledEventType
{
    ActivationReminder,
    LicenseValidityCheck,
    SystemBackupReminder,
    CloudCatalogBackup
}
