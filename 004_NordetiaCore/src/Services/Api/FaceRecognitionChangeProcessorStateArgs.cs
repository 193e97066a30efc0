/*
 * Event data that pairs a change-processor state with an error message. Both values are set only
 * in the constructor and have private setters.
 */
using Nordetia.Repository.Models;

namespace Nordetia.Core.Services.Api
{
    public class FaceRecognitionChangeProcessorStateArgs
    {
        public FaceRecognitionChangeProcessorState State { get; private set; }

        public string ErrorMessage { get; private set; }

        public FaceRecognitionChangeProcessorStateArgs( FaceRecognitionChangeProcessorState state, string errorMessage )
        {
            State = state;
            ErrorMessage = errorMessage;
        }
    }
}
