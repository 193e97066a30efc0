/*
 * Holds a processor state and an error message, both fixed at construction.
 */
namespace Nordetia.Core.Services.Api
{
    public class FaceRecognitionChangeProcessorStateArgs
    {
        public FaceRecognitionChangeProcessorState State { get; private set; }
        /// <summary>
        /// The constructor stores it unchecked, so it may be null or empty.
        /// </summary>
        public string ErrorMessage { get; private set; }

        public FaceRecognitionChangeProcessorStateArgs(FaceRecognitionChangeProcessorState state, string errorMessage)
        {
            State = state;
            ErrorMessage = errorMessage;
        }
    }
}
