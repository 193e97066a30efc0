/*
 * Client for a remote face-recognition HTTP service: each operation builds a request model
 * carrying the stored user id, serializes it to JSON with Newtonsoft, and POSTs it to an endpoint
 * taken from Config. Initialize must run first, because it sets the API-KEY header and stores the
 * user id that every later request sends. It also sets the flag that Close checks. The public
 * face-editing calls delegate to private overloads with addMissingFaces set to true. On a 404,
 * those overloads register the face IDs with AddFaces and then retry exactly once. Each reply goes
 * through an ApiError overload, which raises on a fixed set of status codes and only logs any
 * other non-OK code.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Nordetia.Core.Services.Api;

namespace Nordetia.NorriNex.Services
{
    public class FaceRecognitionApi : BaseApi, IFaceRecognitionApi
    {
#pragma warning disable S1450 // Private fields only used as local variables in methods should become local variables
        private static ILogger _log = LogManager.GetCurrentClassLogger();
#pragma warning restore S1450 // Private fields only used as local variables in methods should become local variables

        /// <summary>
        /// Set by Initialize and sent as the user field of every later request body. Close also
        /// reads it, so it must stay unchanged between Initialize and Close.
        /// </summary>
        private string _userId;
        private string _userKey;
        /// <summary>
        /// True from the end of Initialize until Close finishes. Close skips its request entirely
        /// while this is false.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Overrides the base class request time limit to two hours.
        /// </summary>
        protected override TimeSpan RequestTimeout => TimeSpan.FromMinutes(120);

        /// <summary>
        /// Returns true only when the service answers with a success code. A 409 Conflict is logged
        /// as an already active subscription and returns false. Any other failure also returns
        /// false without throwing.
        /// </summary>
        public async Task<bool> Initialize(string apiUrl, string userId,
            string userKey)
        {
            Init(apiUrl);

            // The header collection is cleared first, so a repeated Initialize with a new key
            // replaces the old API-KEY header instead of adding a second one.
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Add("API-KEY", userKey);
            _userId = userId;
            _userKey = userKey;

            var reqObj = new FaceRecognitionModels.FaceRecognitionRequest
            {
                UserName = userId
            };

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(reqObj);
            bool result = false;

            var response = await SendRequest(HttpMethod.Post, 
                Config.FR_INITIALIZE, json, MediaTypeNames.ApplicationJson).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                _log.Debug("Initial face recognition API successful for {0}", userId);
                result = true;
            }
            else if (response.StatusCode == HttpStatusCode.Conflict)
            {
                _log.Debug("Subscription already active for {0}", userId);
            }

            // Set even when the request failed or returned Conflict. Later calls therefore pass
            // the initialized check and reach the server regardless of the outcome here.
            _initialized = true;

            return result;
        }

        /// <summary>
        /// Does nothing unless Initialize has run. A failed close request is not raised; only a
        /// success is logged.
        /// </summary>
        public async Task Close()
        {
            if (_initialized)
            {
                var reqObj = new FaceRecognitionModels.FaceRecognitionRequest
                {
                    UserName = _userId
                };

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(reqObj);

                var response = await SendRequest(HttpMethod.Post, 
                    Config.FR_CLOSE, json, MediaTypeNames.ApplicationJson).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    _log.Debug("Close face recognition API successful for {0}", _userId);
                }

                // Cleared whatever the response was, so a second Close sends nothing.
                _initialized = false;
            }
        }

        /// <summary>
        /// Registers the given face IDs under the subject. The missing-face retries in this class
        /// call it with a null subject. It has no 404 retry of its own, so a failure is handled
        /// only by ApiError.
        /// </summary>
        public async Task AddFaces(string[] faceIds, string subject)
        {
            if (faceIds == null)
            {
                throw new ArgumentNullException(nameof(faceIds));
            }

            if (_log.IsDebugEnabled)
            {
                // Only the first three IDs are logged for long arrays. For example, five IDs log
                // the first three, which keeps debug lines short.
                if (faceIds.Length > 3)
                {
                    _log.Debug("Add faces: {0} ({1})", string.Join(", ", faceIds.Take(3)),
                        subject);
                }
                else
                {
                    _log.Debug("Add faces: {0} ({1})", string.Join(", ", faceIds),
                        subject);
                }
            }

            EnsureInitialized();

            var reqObj = new FaceEnrollmentModels.FaceEnrollment
            {
                User = _userId,
                Faces = faceIds,
                Subject = subject
            };

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(reqObj);

            var response = await SendRequest(HttpMethod.Post, 
                Config.FR_ADD, json, MediaTypeNames.ApplicationJson).ConfigureAwait(false);

            ApiError(response);
        }

        /// <summary>
        /// The five public face-editing wrappers all pass addMissingFaces: true. Callers therefore
        /// get one automatic add-and-retry when the service reports unknown face IDs with a 404.
        /// </summary>
        public Task DeleteFaces(string[] faceIds)
        {
            return DeleteFaces(faceIds, addMissingFaces: true);
        }

        public Task RejectSuspect(string subject, string[] faceIds)
        {
            return RejectSuspect(subject, faceIds, addMissingFaces: true);
        }

        public Task ResetSubject(string[] faceIds)
        {
            return ResetSubject(faceIds, addMissingFaces: true);
        }

        /// <summary>
        /// deleteEmpty defaults to true here and is passed through unchanged to SetSubjectInternal.
        /// </summary>
        public Task SetSubject(string[] faceIds, string subject, bool deleteEmpty = true)
        {
            return SetSubjectInternal(faceIds, subject, deleteEmpty, addMissingFaces: true);
        }

        public Task UndoRejectSuspect(string[] faceIds)
        {
            return UndoRejectSuspect(faceIds, addMissingFaces: true);
        }

        /// <summary>
        /// Sends every subject name in one request. A null array throws before any logging or
        /// network work.
        /// </summary>
        public async Task DeleteSubjects(string[] subjects)
        {
            if (subjects == null)
            {
                throw new ArgumentNullException(nameof(subjects));
            }

            if (_log.IsDebugEnabled)
            {
                if (subjects.Length > 3)
                {
                    _log.Debug("Delete subjects: {0}", string.Join(", ", subjects.Take(3)));
                }
                else
                {
                    _log.Debug("Delete subjects: {0}", string.Join(", ", subjects));
                }
            }

            EnsureInitialized();

            var reqObj = new FaceRecognitionModels.FaceRecognitionRequest
            {
                UserName = _userId,
                Subjects = subjects
            };

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(reqObj);

            var response = await SendRequest(HttpMethod.Post, 
                Config.FR_DELETE_SUBJECTS, json, MediaTypeNames.ApplicationJson).ConfigureAwait(false);

            ApiError(response);
        }

        /// <summary>
        /// The nullable threshold is serialized as given. The parsed body returned by the service
        /// is handed back after the status check.
        /// </summary>
        public async Task<FaceRecognitionApiThreshold> SetThreshold(float? threshold)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("Set threshold: {0}", threshold);
            }

            EnsureInitialized();

            var reqObj = new RecognitionThresholdRequest
            {
                User = _userId,
                Threshold = threshold
            };

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(reqObj);

            var response = await SendRequestAndParseResponse<FaceRecognitionApiThreshold>(
                HttpMethod.Post, Config.FR_SET_THRESHOLD, json, MediaTypeNames.ApplicationJson).ConfigureAwait(false);

            ApiError(response);

            return response.Body;
        }

        /// <summary>
        /// Reuses the set-subject endpoint, placing the source name in the Subjects array and the
        /// destination in Subject. Unlike the face-based calls, a 404 here is not retried and goes
        /// straight to ApiError.
        /// </summary>
        public async Task RenameSubject(string sourceSubject, string destinationSubject, bool deleteEmpty = true)
        {
            if (sourceSubject == null)
            {
                throw new ArgumentNullException(nameof(sourceSubject));
            }

            if (destinationSubject == null)
            {
                throw new ArgumentNullException(nameof(destinationSubject));
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug("Rename subjects: {0} -> {1} ({2})", sourceSubject, destinationSubject, deleteEmpty);
            }

            EnsureInitialized();

            var reqObj = new FaceRemovalRequest
            {
                User = _userId,
                Subjects = new [] { sourceSubject },
                Subject = destinationSubject,
                DeleteEmpty = deleteEmpty
            };

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(reqObj);

            var response = await SendRequest(HttpMethod.Post, 
                Config.FR_SET_SUBJECT, json, MediaTypeNames.ApplicationJson).ConfigureAwait(false);

            ApiError(response);
        }

        /// <summary>
        /// Status check for calls that need no response body. 200 passes. 403, 404, 410, 500 and
        /// 503 go to RaiseApiException. Any other code, including other 2xx codes such as 204, only
        /// logs a warning and lets the caller continue.
        /// </summary>
        private void ApiError(HttpResponseMessage response)
        {
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    break;
                case HttpStatusCode.Forbidden:
                case HttpStatusCode.NotFound:
                case HttpStatusCode.Gone:
                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.ServiceUnavailable:
                    RaiseApiException(response);
                    break;
                default:
                    _log.Warn("Unexpected API status code: {0}", response.StatusCode);
                    break;
            }
        }

        /// <summary>
        /// Same mapping as the HttpResponseMessage overload, except that 408 RequestTimeout also
        /// raises here. Callers of the parsed-response methods return response.Body after this, so
        /// for a code that is only logged, the body is returned anyway.
        /// </summary>
        private void ApiError(ApiResponseModel response)
        {
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    break;
                case HttpStatusCode.Forbidden:
                case HttpStatusCode.NotFound:
                case HttpStatusCode.RequestTimeout:
                case HttpStatusCode.Gone:
                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.ServiceUnavailable:
                    RaiseApiException(response);
                    break;
                default:
                    _log.Warn("Unexpected API status code: {0}", response.StatusCode);
                    break;
            }
        }

        /// <summary>
        /// Sends only the user id, with Threshold left unset on the request model, and returns the
        /// parsed threshold.
        /// </summary>
        public async Task<FaceRecognitionApiThreshold> GetThreshold()
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("Get threshold");
            }
            
            EnsureInitialized();

            var reqObj = new RecognitionThresholdRequest
            {
                User = _userId
            };

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(reqObj);

            var response = await SendRequestAndParseResponse<FaceRecognitionApiThreshold>(
                HttpMethod.Post, Config.FR_GET_THRESHOLD, json, MediaTypeNames.ApplicationJson).ConfigureAwait(false);

            ApiError(response);

            return response.Body;
        }

        /// <summary>
        /// Logs every source subject without the three-item limit used elsewhere. It sends the
        /// sources in Subjects and the target in Subject, with no missing-face retry.
        /// </summary>
        public async Task MergeSubjects(string[] fromSubjects, string toSubject)
        {
            if (fromSubjects == null)
            {
                throw new ArgumentNullException(nameof(fromSubjects));
            }

            if (toSubject == null)
            {
                throw new ArgumentNullException(nameof(toSubject));
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug("Merge subjects: {0} -> {1}", string.Join(", ", fromSubjects), toSubject);
            }

            EnsureInitialized();

            var reqObj = new FaceLookupModels.FaceLookupRequest
            {
                UserName = _userId,
                Subjects = fromSubjects,
                Subject = toSubject
            };

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(reqObj);

            var response = await SendRequest(HttpMethod.Post, 
                Config.FR_MERGE_SUBJECT, json, MediaTypeNames.ApplicationJson)
                .ConfigureAwait(false);

            ApiError(response);
        }

        /// <summary>
        /// Unlike the other calls, this one does not use EnsureInitialized. When Initialized is
        /// false it logs a warning and returns an empty array instead of sending a request.
        /// </summary>
        public async Task<RecognizedFace[]> WaitForChanges(int? timeout)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("Wait for changes");
            }

            if (!Initialized)
            {
                _log.Warn("Client not initialized");
                return new RecognizedFace[0];
            }

            // The optional timeout is forwarded to the server in the request body. The client-side
            // limit remains the two-hour RequestTimeout.
            var reqObj = new ActionTimeoutRequest
            {
                User = _userId,
                Timeout = timeout
            };

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(reqObj);

            var response = await SendRequestAndParseResponse<RecognizedFace[]>(
                HttpMethod.Post, Config.FR_WAIT_FOR_CHANGES, json, MediaTypeNames.ApplicationJson).ConfigureAwait(false);

            ApiError(response);

            return response.Body;
        }

        /// <summary>
        /// Any of the three filters may be null; the debug log writes null for those.
        /// addMissingFaces defaults to false on this public method, so the add-and-retry path runs
        /// only when a caller asks for it.
        /// </summary>
        public async Task<RecognizedFace[]> GetFaces(string[] faceIds, string[] suspects, string[] subjects,
            bool addMissingFaces = false)
        {
            if (_log.IsDebugEnabled)
            {
                var faceIdsLog = faceIds == null ? null : string.Join(", ", faceIds);
                var suspectsLog = suspects == null ? null : string.Join(", ", suspects);
                var subjectsLog = subjects == null ? null : string.Join(", ", subjects);

                _log.Debug("Get faces: {0}, {1}, {2}", faceIdsLog, suspectsLog, subjectsLog);
            }

            EnsureInitialized();

            var reqObj = new FaceRecognitionModels.FaceRecognitionRequest
            {
                UserName = _userId,
                Faces = faceIds,
                Suspects = suspects,
                Subjects = subjects
            };

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(reqObj);

            var response = await SendRequestAndParseResponse<RecognizedFace[]>(
                HttpMethod.Post, Config.FR_GET_FACES, json, MediaTypeNames.ApplicationJson).ConfigureAwait(false);

            // On 404 with the flag set, the face IDs are registered and the query is repeated with
            // the flag false. The second attempt's result or error is what the caller sees, so
            // there is at most one retry.
            if (response.StatusCode == HttpStatusCode.NotFound && addMissingFaces)
            {
                _log.Warn("Missing face IDs found, adding them to API");
                await AddFaces(faceIds, null).ConfigureAwait(false);
                return await GetFaces(faceIds, suspects, subjects, false).ConfigureAwait(false);
            }

            ApiError(response);

            return response.Body;
        }

        /// <summary>
        /// Private overload behind DeleteFaces. The addMissingFaces default of false is what stops
        /// the retry from recursing.
        /// </summary>
        private async Task DeleteFaces(string[] faceIds, bool addMissingFaces = false)
        {
            if (faceIds == null)
            {
                throw new ArgumentNullException(nameof(faceIds));
            }

            if (_log.IsDebugEnabled)
            {
                if (faceIds.Length > 3)
                {
                    _log.Debug("Delete faces: {0}", string.Join(", ", faceIds.Take(3)));
                }
                else
                {
                    _log.Debug("Delete faces: {0}", string.Join(", ", faceIds));
                }
            }

            EnsureInitialized();

            var reqObj = new FaceRecognitionModels.FaceRecognitionRequest
            {
                UserName = _userId,
                Faces = faceIds
            };

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(reqObj);

            var response = await SendRequest(HttpMethod.Post, 
                Config.FR_DELETE_FACES, json, MediaTypeNames.ApplicationJson).ConfigureAwait(false);

            // A 404 with the flag set is not passed to ApiError, because it would raise. The faces
            // are added instead and the delete is sent again with the flag false. Any 404 on that
            // second pass then reaches ApiError.
            if (response.StatusCode == HttpStatusCode.NotFound && addMissingFaces)
            {
                _log.Warn("Missing face IDs found, adding them to API");
                await AddFaces(faceIds, null).ConfigureAwait(false);
                await DeleteFaces(faceIds, false).ConfigureAwait(false);
            }
            else
            {
                ApiError(response);
            }
        }

        /// <summary>
        /// Same add-and-retry shape as DeleteFaces, against the reset-subject endpoint.
        /// </summary>
        private async Task ResetSubject(string[] faceIds, bool addMissingFaces = false)
        {
            if (faceIds == null)
            {
                throw new ArgumentNullException(nameof(faceIds));
            }

            if (_log.IsDebugEnabled)
            {
                if (faceIds.Length > 3)
                {
                    _log.Debug("Reset subject: {0}", string.Join(", ", faceIds.Take(3)));
                }
                else
                {
                    _log.Debug("Reset subject: {0}", string.Join(", ", faceIds));
                }
            }

            EnsureInitialized();

            var reqObj = new FaceRecognitionModels.FaceRecognitionRequest
            {
                UserName = _userId,
                Faces = faceIds
            };

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(reqObj);

            var response = await SendRequest(HttpMethod.Post,
                Config.FR_RESET_SUBJECT, json, MediaTypeNames.ApplicationJson).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.NotFound && addMissingFaces)
            {
                _log.Warn("Missing face IDs found, adding them to API");
                await AddFaces(faceIds, null).ConfigureAwait(false);
                await ResetSubject(faceIds, false).ConfigureAwait(false);
            }
            else
            {
                ApiError(response);
            }
        }

        /// <summary>
        /// Unlike the other face-based overloads, faceIds may be null here. Only subject is
        /// required, and the debug log is skipped when faceIds is null.
        /// </summary>
        private async Task SetSubjectInternal(string[] faceIds, string subject, bool deleteEmpty = true, 
            bool addMissingFaces = false)
        {
            if (subject == null)
            {
                throw new ArgumentNullException(nameof(subject));
            }

            if (_log.IsDebugEnabled)
            {
                if (faceIds != null)
                {
                    if (faceIds.Length > 3)
                    {
                        _log.Debug("Set subject: {0} -> {1}, {2}", string.Join(", ", faceIds.Take(3)), subject,
                            deleteEmpty);
                    }
                    else
                    {
                        _log.Debug("Set subject: {0} -> {1}, {2}", string.Join(", ", faceIds), subject,
                            deleteEmpty);
                    }
                }
            }

            EnsureInitialized();

            var reqObj = new FaceRemovalRequest
            {
                User = _userId,
                Faces = faceIds,
                Subject = subject
            };

            // DeleteEmpty is assigned only when true. When false, the property keeps whatever
            // value the request model starts with.
            if (deleteEmpty)
            {
                reqObj.DeleteEmpty = deleteEmpty;
            }

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(reqObj);

            var response = await SendRequest(HttpMethod.Post,
                Config.FR_SET_SUBJECT, json, MediaTypeNames.ApplicationJson).ConfigureAwait(false);

            // The retry also requires a non-empty faceIds, since AddFaces throws on null and there
            // would be nothing to add. For example, a 404 with a null faceIds falls through to
            // ApiError and is raised.
            if (response.StatusCode == HttpStatusCode.NotFound && addMissingFaces && faceIds != null &&
                faceIds.Length > 0)
            {
                _log.Warn("Missing face IDs found, adding them to API");
                await AddFaces(faceIds, null).ConfigureAwait(false);
                // deleteEmpty is passed on, but addMissingFaces is left at its default of false,
                // so this second call cannot retry again.
                await SetSubjectInternal(faceIds, subject, deleteEmpty).ConfigureAwait(false);
            }
            else
            {
                ApiError(response);
            }
        }

        /// <summary>
        /// Logs every ID without the three-item limit. It follows the same single add-and-retry
        /// pattern on 404 as the other private overloads.
        /// </summary>
        private async Task UndoRejectSuspect(string[] faceIds, bool addMissingFaces = false)
        {
            if (faceIds == null)
            {
                throw new ArgumentNullException(nameof(faceIds));
            }

            if (_log.IsDebugEnabled)
            {
                _log.Debug("Undo reject suspect: {0}", string.Join(", ", faceIds));
            }

            EnsureInitialized();

            var reqObj = new FaceRecognitionModels.FaceRecognitionRequest
            {
                UserName = _userId,
                Faces = faceIds
            };

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(reqObj);

            var response = await SendRequest(HttpMethod.Post, Config.FR_UNDO_REJECT_SUSPECT,
                json, MediaTypeNames.ApplicationJson).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.NotFound && addMissingFaces)
            {
                _log.Warn("Missing face IDs found, adding them to API");
                await AddFaces(faceIds, null).ConfigureAwait(false);
                await UndoRejectSuspect(faceIds, false).ConfigureAwait(false);
            }
            else
            {
                ApiError(response);
            }
        }

        /// <summary>
        /// Both subject and faces are required. The request uses TagFacesRequest rather than the
        /// shared recognition request model.
        /// </summary>
        private async Task RejectSuspect(string subject, string[] faceIds, bool addMissingFaces = false)
        {
            if (subject == null)
            {
                throw new ArgumentNullException(nameof(subject));
            }

            if (faceIds == null)
            {
                throw new ArgumentNullException(nameof(faceIds));
            }

            if (_log.IsDebugEnabled)
            {
                if (faceIds.Length > 3)
                {
                    _log.Debug("Reject suspect: {0}, {1}", subject, string.Join(", ", faceIds.Take(3)));
                }
                else
                {
                    _log.Debug("Reject suspect: {0}, {1}", subject, string.Join(", ", faceIds));
                }
            }

            EnsureInitialized();

            var reqObj = new TagFacesRequest
            {
                User = _userId,
                Subject = subject,
                Faces = faceIds
            };

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(reqObj);

            var response = await SendRequest(HttpMethod.Post, Config.FR_REJECT_SUSPECT,
                json, MediaTypeNames.ApplicationJson).ConfigureAwait(false);

            // After adding the missing faces, the rejection is resent once with the flag false, so
            // a repeated 404 is raised by ApiError.
            if (response.StatusCode == HttpStatusCode.NotFound && addMissingFaces)
            {
                _log.Warn("Missing face IDs found, adding them to API");
                await AddFaces(faceIds, null).ConfigureAwait(false);
                await RejectSuspect(subject, faceIds, false).ConfigureAwait(false);
            }
            else
            {
                ApiError(response);
            }
        }

        /// <summary>
        /// targetVersion may be null and is sent as given. The parsed distribution body is returned
        /// once the status check passes or only logs.
        /// </summary>
        public async Task<FaceTemplateDistributionResponse> GetTemplateDistribution(int? targetVersion)
        {
            if (_log.IsDebugEnabled)
            {
                _log.Debug("Get template distribution: {0}", targetVersion);
            }

            EnsureInitialized();

            var reqObj = new TemplateUpgradeRequest
            {
                User = _userId,
                TargetVersion = targetVersion
            };

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(reqObj);

            var response = await SendRequestAndParseResponse<FaceTemplateDistributionResponse>(
                HttpMethod.Post, Config.FR_GET_TEMPLATE_DISTRIBUTION, json, MediaTypeNames.ApplicationJson).ConfigureAwait(false);

            ApiError(response);

            return response.Body;
        }
    }
}
