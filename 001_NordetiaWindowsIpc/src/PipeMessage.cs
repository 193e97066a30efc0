/*
 * Defines the text frame sent over the named pipe and the message type names allowed in it.
 * ToString wraps a type and a payload in control characters 2, 3 and 4, and FromString checks that
 * framing and the type before rebuilding the message. Because the constructor is private,
 * instances come only from CreatePipeMessage or FromString, and both reject types outside
 * VALID_MESSAGES.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nordetia.Windows.Ipc
{
    public class PipeMessage
    {
        /// <summary>
        /// Both factories check types against this set, so a constant added below is rejected until
        /// it is also listed here.
        /// </summary>
        private static readonly HashSet<string> VALID_MESSAGES = [
            MSG_ID_VIEW_PHOTO,
            MSG_ID_BATCH_TAG,
            MSG_ID_LIBRARY_QUERY,
            MSG_ID_SCAN_FOLDER,
            MSG_ID_WRITE_METADATA_FOLDER,
            MSG_ID_CREATE_LIBRARY,
            MSG_ID_MANAGE_LIBS,
            MSG_ID_SEARCH_FOLDER,
            MSG_ID_SCAN_IMG,
            MSG_ID_WRITE_METADATA,
            MSG_ID_RESPONSE,
            MSG_ID_HELLO,
            MSG_ID_FEATURE_SUPPORT_QUERY,
            MSG_ID_FORCE_SCAN_FOLDER,
        ];

        public string MessageType { get; private set; }
        public string Payload { get; private set; }
        public const string NAMED_PIPE_NAME = "TTPPIPE";

        public const string MSG_ID_VIEW_PHOTO = "VIEWPHOTO";
        public const string MSG_ID_BATCH_TAG = "BATCHTAG";
        public const string MSG_ID_LIBRARY_QUERY = "QUERYLIB";
        public const string MSG_ID_SCAN_FOLDER = "SCANF";
        public const string MSG_ID_FORCE_SCAN_FOLDER = "FORCESCANF";
        public const string MSG_ID_WRITE_METADATA_FOLDER = "WRITEMETADATAF";
        public const string MSG_ID_CREATE_LIBRARY = "CREATELIB";
        public const string MSG_ID_MANAGE_LIBS = "MANAGELIB";
        public const string MSG_ID_SCAN_IMG = "SCANIMG";
        public const string MSG_ID_WRITE_METADATA = "WRITEMETADATA";
        public const string MSG_ID_SEARCH_FOLDER = "SEARCH";
        public const string MSG_ID_RESPONSE = "R";
        public const string MSG_ID_FEATURE_SUPPORT_QUERY = "QUERYFEATURESUPPORT";
        public const string MSG_ID_HELLO = "HELLO";


        /// <summary>
        /// Separates fields inside Payload; the framing in this class never splits on it, so the
        /// payload is passed through whole.
        /// </summary>
        public const char MSG_PAYLOAD_SEGMENT_SEPARATOR = '|';

        private const Char MSG_START_TOKEN = (char)2;
        private const Char MSG_END_TOKEN = (char)4;
        private const Char MSG_SEGMENT_SEPERATOR = (char)3;

        public const string MSG_SUPPORTED_FEATURE_LIBRARY_MONITORING = "COMPLETELIBRARYMONITORING";
        public const string MSG_SUPPORTED_FEATURE_ADD_LIBRARY = "ADDLIBRARY";
        public const string MSG_SUPPORTED_FEATURE_METADATA_WRITING = "METADATAWRITING";

        private PipeMessage(string messageType, string payload)
        {
            MessageType = messageType;
            Payload = payload;
        }

        /// <summary>
        /// Example: type HELLO with payload x becomes char 2, char 3, HELLO, char 3, x, char 3,
        /// char 4. A null Payload is written as an empty segment.
        /// </summary>
        public override string ToString()
        {
            return $"{MSG_START_TOKEN}{MSG_SEGMENT_SEPERATOR}{MessageType}{MSG_SEGMENT_SEPERATOR}{Payload}{MSG_SEGMENT_SEPERATOR}{MSG_END_TOKEN}";
        }
        public static PipeMessage CreatePipeMessage(string messageType, string payload)
        {
            if (!VALID_MESSAGES.Contains(messageType))
                throw new InvalidOperationException($"Invalid messageType {messageType}");
            return new PipeMessage(messageType, payload);
        }

        public static PipeMessage FromString(string msgText) 
        {
            // An empty string also throws ArgumentNullException, not InvalidOperationException.
            if(string.IsNullOrEmpty(msgText))
                throw new ArgumentNullException(nameof(msgText));
            if(msgText.First() != MSG_START_TOKEN) 
                throw new InvalidOperationException($"Invalid message!");
            if(msgText.Last() != MSG_END_TOKEN)
                throw new InvalidOperationException("Invalid message!");

            // A payload that contains character 3 yields more than four parts, so the message is
            // rejected below; an empty payload still gives four parts, with an empty third
            // element.
            string[] separatedMsg = msgText.Split(MSG_SEGMENT_SEPERATOR, StringSplitOptions.None);

            //  For valid messages what we are expecting is a structure of
            //  MSG_START_TOKEN MSG_SEGMENT_SEPERATOR MESSAGE_TYPE MSG_SEGMENT_SEPERATOR PAYLOAD MSG_SEGMENT_SEPERATOR MSG_END_TOKEN
            //  which splits to [ MSG_START_TOKEN, "MESSAGETYPE", "PAYLOAD", MSG_END_TOKEN ]
            if(separatedMsg != null && separatedMsg.Length == 4)
            {
                // The first and last parts are not compared again; the first- and last-character
                // checks above stand in for them.
                if(VALID_MESSAGES.Contains(separatedMsg[1]))
                    return new PipeMessage(separatedMsg[1], separatedMsg[2]);
            }

            // A wrong part count and an unknown type both end here with the same exception.
            throw new InvalidOperationException("Invalid message!");
        }
        
    }
}
