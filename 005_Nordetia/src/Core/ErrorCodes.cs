/*
 * Integer result codes grouped by their high bits, with a helper that tells file-processing errors
 * from the others.
 */
namespace Nordetia.Core
{
    public static class ErrorCodes
    {
        public const int S_OK = 0x0;

        public const int ERR_FILE_NOT_EXIST = 0x10001;
        public const int ERR_FILE_TYPE_NOT_SUPPORTED = 0x10002;
        public const int ERR_FILE_READ_ERROR = 0x10003;
        public const int ERR_FILE_UNEXPECTED_FILE_FORMAT = 0x10004;
        public const int ERR_FOLDER_NOT_EXIST = 0x10005;

        public const int ERR_INVALID_LIBRARY_PATH = 0x10010;
        public const int ERR_INVALID_JALROLIA_LIBRARY_PATH = 0x10011;
        public const int ERR_INVALID_JALROLIA_NO_EXPORT_FILE = 0x10012;

        public const int ERR_EXPORT_INVALID_PATH = 0x20010;
        public const int ERR_EXPORT_PATH_NOT_ACCESSIBLE = 0x20011;
        public const int ERR_EXPORT_PATH_IS_LIBRARY = 0x20012;

        public static bool IsFileProcessingError(int errorCode)
        {
            // Tests bit 0x10000: 0x10003 & 0x10000 = 0x10000, giving true, while 0x20010 & 0x10000
            // = 0 and S_OK = 0 both give false.
            return (errorCode & 0x10000) > 0;
        }
    }
}
