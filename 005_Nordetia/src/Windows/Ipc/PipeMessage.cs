/*
 * Holds one pipe message as a type and a payload, and converts it to and from a framed text form.
 * CreatePipeMessage and FromString only accept types found in ValidMessageTypes. ToString writes
 * char 2, char 3, the type, char 3, the payload, char 3 and then char 4. FromString checks that
 * frame and splits it back into type and payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nordetia.Windows.Ipc
{
	public class PipeMessage
	{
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
		/// FromString keeps the payload whole, and nothing here splits it on this character.
		/// </summary>
		public const char MSG_PAYLOAD_SEGMENT_SEPARATOR = '|';


		public const string MSG_SUPPORTED_FEATURE_LIBRARY_MONITORING = "COMPLETELIBRARYMONITORING";

		public const string MSG_SUPPORTED_FEATURE_ADD_LIBRARY = "ADDLIBRARY";

		public const string MSG_SUPPORTED_FEATURE_METADATA_WRITING = "METADATAWRITING";

		/// <summary>
		/// Lists every MSG_ID constant, and a type outside this set can be neither created nor
		/// parsed.
		/// </summary>
		private static HashSet<string> ValidMessageTypes = new HashSet<string>
		{
			MSG_ID_BATCH_TAG, MSG_ID_VIEW_PHOTO, MSG_ID_SCAN_FOLDER, MSG_ID_SCAN_IMG, MSG_ID_MANAGE_LIBS,
			MSG_ID_WRITE_METADATA, MSG_ID_CREATE_LIBRARY, MSG_ID_SEARCH_FOLDER, MSG_ID_RESPONSE, MSG_ID_LIBRARY_QUERY,
			MSG_ID_FEATURE_SUPPORT_QUERY, MSG_ID_FORCE_SCAN_FOLDER, MSG_ID_HELLO, MSG_ID_WRITE_METADATA_FOLDER
		};

		public string MessageType { get; private set; }

		public string Payload { get; private set; }

		private PipeMessage(string messageType, string payload)
		{
			MessageType = messageType;
			Payload = payload;
		}

		public override string ToString()
		{
			return string.Format("{0}{1}{2}{1}{3}{1}{4}",
				(char) (2),
				(char) (3), MessageType, Payload, (char)(4));
		}

		public static PipeMessage CreatePipeMessage(string messageType, string payload)
		{
			if (!ValidMessageTypes.Contains(messageType))
			{
				throw new InvalidOperationException("Invalid message type requested during create pipe message: " + messageType);
			}

			return new PipeMessage(messageType, payload);
		}

		public static PipeMessage FromString(string msgText)
		{
			// Empty text is also reported as an ArgumentNullException.
			if (string.IsNullOrEmpty(msgText))
			{
				throw new ArgumentNullException("msgText");
			}

			if (msgText.First() != (char) 2)
			{
				throw new InvalidOperationException("Malformed message - no start!");
			}

			if (msgText.Last() != (char) 4)
			{
				throw new InvalidOperationException("Malformed message - no start!");
			}

			// A valid frame gives exactly four parts: the start char, the type, the payload and
			// the end char. A payload containing char 3 gives more parts and is rejected.
			var splComps = msgText.Split(new char[] {(char) 3});
			if (splComps == null || splComps.Length != 4)
			{
				throw new InvalidOperationException("Malformed message - no start!");
			}

			// An unknown type is rejected here even when the frame itself is well formed.
			if (ValidMessageTypes.Contains((splComps[1])))
			{
				return new PipeMessage(splComps[1], splComps[2]);
			}
			else
			{
				throw new InvalidOperationException("Malformed message - no start!");
			}
		}
	}
}
