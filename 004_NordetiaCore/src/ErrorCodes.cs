using System;

namespace Nordetia.Core
{
    public static class ErrorCodes
    {
        /// <summary>
        /// Codes in the 0x0001xxxx range are file processing and library setup errors; codes in the
        /// 0x0002xxxx range are library action errors.
        /// </summary>
        public const Int32 S_OK = 0x00000000;

        // File Processing Errors (tasks that are processing image files)
        // These will be added to the scan record and scan log.
        public const Int32 ERR_FILE_NOT_EXIST = 0x00010001;
        public const Int32 ERR_FILE_TYPE_NOT_SUPPORTED = 0x00010002;
        public const Int32 ERR_FILE_READ_ERROR = 0x00010003;
        public const Int32 ERR_FILE_UNEXPECTED_FILE_FORMAT = 0x00010004;

        public const Int32 ERR_FOLDER_NOT_EXIST = 0x00010005;

        // Library Setup Errors (tasks that are setting up a library)
        public const Int32 ERR_INVALID_LIBRARY_PATH = 0x00010010;

        // Imports

        public const Int32 ERR_INVALID_JALROLIA_LIBRARY_PATH = 0x00010011;
        public const Int32 ERR_INVALID_JALROLIA_NO_EXPORT_FILE = 0x00010012;
        public const Int32 ERR_INVALID_GOOGLE_TAKEOUT_ARCHIVE = 0x00010013;

        // Exports

        // Library Action Errors (tasks that are applying a action to an existing library)
        public const Int32 ERR_EXPORT_INVALID_PATH = 0x00020010;
        public const Int32 ERR_EXPORT_PATH_NOT_ACCESSIBLE  = 0x00020011;
        public const Int32 ERR_EXPORT_PATH_IS_LIBRARY = 0x00020012;

        /// <summary>
        /// Checks only bit 0x00010000, so for example 0x00010010 (ERR_INVALID_LIBRARY_PATH) also
        /// counts, while 0x00020010 does not.
        /// </summary>
        public static bool IsFileProcessingError(Int32 errorCode)
        {
            return (errorCode & 0x00010000) > 0;
        }
    }
}
