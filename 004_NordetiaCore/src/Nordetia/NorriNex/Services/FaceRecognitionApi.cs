/*
 * Client for a face recognition HTTP service that identifies the caller by a user id in each
 * request body and sends the user key as a default header. Initialize must run first: it points
 * the shared HttpClient at the service, sets the header, registers the user and records the id
 * used by later requests, while Close releases the user again. Each operation serializes a request
 * object to JSON, posts it and routes the status through HandleHttpResponseError. The face-level
 * public operations add a one-time recovery: on 404 they re-add the faces without a subject and
 * repeat the call once with recovery turned off.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Nordetia.Core.Services.Api;

namespace Nordetia.NorriNex.Services
{
    public class FaceRecognitionApi: BaseApi, IFaceRecognitionApi
    {
        private string userId;
        private string userKey;

        /// <summary>
        /// Overrides the base value with 0 hours, 120 minutes and 0 seconds, which is two hours per
        /// request.
        /// </summary>
        protected override TimeSpan RequestTimeout
        {
            get
            {
                return new TimeSpan(0, 120, 0);
            }
        }

        /// <summary>
        /// Set by Initialize and cleared by Close; Close checks it so that close_user is only
        /// posted after Initialize has run.
        /// </summary>
        bool initialized = false;
        private static NLog.ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns true only when create_user reports success. 409 Conflict means the user already
        /// exists and returns false, and so does any other status. In every case the instance is
        /// marked initialized afterwards.
        /// </summary>
        public async Task<bool> Initialize(string apiUrl, string userId, string userKey)
        {
            base.Init(apiUrl);

            // Clearing first means that a second Initialize replaces the key header instead of
            // adding a second value next to the old one.
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Add("x-fb-dbkey", userKey);

            // userId goes into the body of every later request, while the key travels in the
            // header set above.
            this.userId = userId;
            this.userKey = userKey;

            var requestContent = new GenericRecognitionRequest
            {
                User = userId,
            };
            var jsonContent = JsonConvert.SerializeObject(requestContent);

            bool newUserCreated = false;

            // Call AF API to add new user.
            var response =  await SendRequest(HttpMethod.Post, String.Format("/create_user"), jsonContent, "application/json");

            if (response.IsSuccessStatusCode)
            {
                logger.Debug("User {0} was successfully created", userId);
                newUserCreated = true;
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                logger.Debug("User {0} already existed within the api", userId);
            }

            initialized = true;

            return newUserCreated;    
        }

        public async Task Close()
        {
            // A Close without an earlier Initialize, or a second Close, sends nothing.
            if (!initialized) return;

            var requestContent = new GenericRecognitionRequest
            {
                User = userId,
            };
            var jsonContent = JsonConvert.SerializeObject(requestContent);

            var response = await SendRequest(HttpMethod.Post, String.Format("/close_user"), jsonContent, "application/json");

            if(response.IsSuccessStatusCode)
                logger.Debug("User {0} was closed successfully", userId);

            // Cleared whatever close_user returned; a failed close shows only as the missing debug
            // line.
            initialized = false;
        }

        public async Task AddFaces(string[] faceIds, string subject )
        {
            if (faceIds == null) throw new ArgumentNullException(nameof(faceIds));

            // Only the first three ids are logged, followed by an ellipsis, so debug lines stay
            // short for large batches; the IsDebugEnabled check skips the string joins when debug
            // logging is off.
            if (logger.IsDebugEnabled)
            {
                if (faceIds.Length > 3)
                    logger.Debug("AddFaces( Subject={1}, {0} ...)", String.Join(",", faceIds.Take(3)), subject);
                else
                    logger.Debug("AddFaces( Subject={1}, {0} )", String.Join(",", faceIds), subject);
            }

            EnsureInitialized();

            // Subject may be null; the 404 recovery paths below call AddFaces with null to
            // register faces again without assigning them.
            var requestContent = new AddFacesRequest
            {
                User = userId,
                FaceIds = faceIds,
                Subject = subject,
            };
            var jsonContent = JsonConvert.SerializeObject(requestContent);

            var response = await SendRequest(HttpMethod.Post, String.Format("/add_faces"), jsonContent, "application/json");

            // AddFaces itself never retries; every status goes straight to the error handler.
            HandleHttpResponseError(response);
        }

        /// <summary>
        /// These five public wrappers call private overloads with addMissingFaces set to true,
        /// which turns on the single re-add-and-retry on 404.
        /// </summary>
        public Task DeleteFaces(string[] faceIds)
        {
            return DeleteFaces(faceIds, true);
        }

        public Task RejectSuspect(string subject, string[] faceIds)
        {
            return RejectSuspect(subject, faceIds, true);
        }

        public Task ResetSubject(string[] faceIds)
        {
            return ResetSubject(faceIds, true);
        }

        /// <summary>
        /// The explicit fourth argument makes overload resolution pick the private SetSubject below
        /// rather than this method.
        /// </summary>
        public Task SetSubject(string[] faceIds, string subject, bool deleteEmpty = true)
        {
            return SetSubject(faceIds, subject, deleteEmpty, true);
        }

        public Task UndoRejectSuspect(string[] faceIds)
        {
            return UndoRejectSuspect(faceIds, true);
        }

        public async Task DeleteSubjects(string[] subjects)
        {
            if (subjects == null) throw new ArgumentNullException(nameof(subjects));

            if (logger.IsDebugEnabled)
            {
                if (subjects.Length > 3)
                    logger.Debug("DeleteSubjects( {0} ...)", String.Join(",", subjects.Take(3)));
                else
                    logger.Debug("DeleteSubjects( {0} )", String.Join(",", subjects));
            }

            EnsureInitialized();

            // Only subject names are sent, with no face ids, so there is no 404 re-add path here.
            var requestContent = new GenericRecognitionRequest
            {
                User = userId,
                Subjects = subjects,
            };
            var jsonContent = JsonConvert.SerializeObject(requestContent);

            var response = await SendRequest(HttpMethod.Post, String.Format("/delete_subjects"), jsonContent, "application/json");

            HandleHttpResponseError(response);
        }

        public async Task<FaceRecognitionApiThreshold> SetThreshold(float? threshold)
        {
            if (logger.IsDebugEnabled)
                logger.Debug("SetThreshold( threshold= {0} )", threshold );

            EnsureInitialized();

            var requestContent = new ThresholdRequest
            {
                User = userId,
                Threshold = threshold,       
            };
            var jsonContent = JsonConvert.SerializeObject(requestContent);

            // SendRequestAndParseResponse yields an ApiResponseModel, so the ApiResponseModel
            // overload of HandleHttpResponseError applies, and it also treats 408 as an error.
            var response = await SendRequestAndParseResponse<FaceRecognitionApiThreshold>(HttpMethod.Post, String.Format("/set_threshold"), jsonContent, "application/json");

            HandleHttpResponseError(response);

            return response.Body;
        }

        public async Task RenameSubject(string sourceSubject, string destinationSubject, bool deleteEmpty = true)
        {
            if(sourceSubject == null) throw new ArgumentNullException(nameof(sourceSubject));

            if(destinationSubject == null) throw new ArgumentNullException(nameof(destinationSubject));

            if (logger.IsDebugEnabled)
                logger.Debug("RenameSubject( sourceSubject='{0}', destinationSubject='{1}', deleteEmpty={2} )", sourceSubject, destinationSubject, deleteEmpty);

            EnsureInitialized();

            // A rename is a set_subject call that names the source in Subjects and leaves FaceIds
            // unset, so it targets the subject rather than individual faces. DeleteEmpty is sent
            // as given, unlike SetSubject, which only assigns it when true.
            var requestContent = new SetSubjectRequest
            {
                User = userId,
                Subjects = new[] { sourceSubject },
                ToSubject = destinationSubject,
                DeleteEmpty = deleteEmpty,
            };
            var jsonContent = JsonConvert.SerializeObject(requestContent);

            var response = await SendRequest(HttpMethod.Post, String.Format("/set_subject"), jsonContent, "application/json");

            HandleHttpResponseError(response);
        }

        public async Task<FaceRecognitionApiThreshold> GetThreshold()
        {
            if (logger.IsDebugEnabled)
                logger.Debug("GetThreshold()");

            EnsureInitialized();

            // Same request type as SetThreshold, but with Threshold left unset and posted to
            // get_threshold.
            var requestContent = new ThresholdRequest
            {
                User = userId,
            };
            var jsonContent = JsonConvert.SerializeObject(requestContent);

            var response = await SendRequestAndParseResponse<FaceRecognitionApiThreshold>(HttpMethod.Post, String.Format("/get_threshold"), jsonContent, "application/json");

            HandleHttpResponseError(response);

            return response.Body;
        }

        public async Task MergeSubjects(string[] fromSubjects, string toSubject)
        {
            if (fromSubjects == null) throw new ArgumentNullException(nameof(fromSubjects));

            if (toSubject == null) throw new ArgumentNullException(nameof(toSubject));

            if (logger.IsDebugEnabled)
                logger.Debug("MergeSubjects( fromSubjects={0}, toSubject={1} )", String.Join(",", fromSubjects), toSubject);

            EnsureInitialized();

            // Merges, like renames, have no 404 re-add path; a 404 goes to the error handler.
            var requestContent = new MergeSubjectsRequest
            {
                User = userId,
                Subjects = fromSubjects,
                ToSubject = toSubject,
            };
            var jsonContent = JsonConvert.SerializeObject(requestContent);

            var response = await SendRequest(HttpMethod.Post, String.Format("/merge_subjects"), jsonContent, "application/json");

            HandleHttpResponseError(response);
        }

        /// <summary>
        /// The timeout travels in the request body. A 408 reply goes through the ApiResponseModel
        /// handler, which lists RequestTimeout.
        /// </summary>
        public async Task<RecognizedFace[]> WaitForChanges(int? timeout)
        {
            if (logger.IsDebugEnabled)
                logger.Debug("WaitForChanges()");

            // When Initialized is false, this logs a warning and returns an empty array without
            // sending a request, instead of calling EnsureInitialized like the other operations.
            if (!Initialized)
            {
                logger.Warn("WARNING!! FaceRecognitionApi is not initalized!!");
                return new RecognizedFace[0];
            }

            var requestContent = new WaitForChangesRequest
            {
                User = userId,
                Timeout = timeout,
            };
            var jsonContent = JsonConvert.SerializeObject(requestContent);

            var response = await SendRequestAndParseResponse<RecognizedFace[]>(HttpMethod.Post, String.Format("wait_for_changes"), jsonContent, "application/json");

            HandleHttpResponseError(response);

            return response.Body;
        }

        // Private Methods
        private void HandleHttpResponseError(HttpResponseMessage responseMessage)
        {
            // OK passes silently, the listed statuses are handed to RaiseApiException, and
            // anything else, such as 400 or 409, is only logged as a warning while the caller
            // carries on. This overload for raw responses does not list 408, so a 408 here is only
            // logged.
            switch (responseMessage.StatusCode)
            {
                case HttpStatusCode.OK:
                    break;

                // errors that are handled within the application and do not need to be bubled up to the user level.
                case HttpStatusCode.Forbidden:       // Suspect is already rejected.
                case HttpStatusCode.NotFound:        // Status codes where we need to re-add faces and continue processing
                case HttpStatusCode.Gone:
                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.ServiceUnavailable:
                    
                    RaiseApiException(responseMessage);

                    break;

                default:
                    logger.Warn("Unhandled status code: {0}", responseMessage.StatusCode);
                    break;
            }
        }

        /// <summary>
        /// Same mapping for parsed responses, with 408 RequestTimeout added to the statuses passed
        /// to RaiseApiException.
        /// </summary>
        private void HandleHttpResponseError(ApiResponseModel apiResponseModel)
        {
            switch (apiResponseModel.StatusCode)
            {
                case HttpStatusCode.OK:
                    break;

                // errors that are handled within the application and do not need to be bubled up to the user level.
                case HttpStatusCode.Forbidden:       // Suspect is already rejected.
                case HttpStatusCode.NotFound:        // subject/faceId was not found
                case HttpStatusCode.RequestTimeout:  // timeout during wait_for_changes
                case HttpStatusCode.Gone:            
                case HttpStatusCode.InternalServerError:
                case HttpStatusCode.ServiceUnavailable:

                    RaiseApiException(apiResponseModel);

                    break;

                default:
                    logger.Warn("Unhandled status code: {0}", apiResponseModel.StatusCode);
                    break;
            }
        }

        /// <summary>
        /// addMissingFaces defaults to false, so only the public wrapper turns recovery on. The
        /// retry passes false, so a second 404 reaches the error handler instead of recursing
        /// again.
        /// </summary>
        private async Task SetSubject(string[] faceIds, string subject, bool deleteEmpty = true, bool addMissingFaces = false)
        {
            if(subject == null) throw new ArgumentNullException(nameof(subject));

            if (logger.IsDebugEnabled)
            {
                // Null faceIds are allowed here and skip the debug line. They also skip recovery,
                // because faceIds?.Length > 0 is false for null and for an empty array.
                if(faceIds != null)
                {
                    if(faceIds.Length > 3)
                        logger.Debug("SetSubject( faceIds= {0} ..., subject='{1}', deleteEmpty={2} )", String.Join(",", faceIds.Take(3) ), subject, deleteEmpty );
                    else
                        logger.Debug("SetSubject( faceIds= {0}, subject='{1}', deleteEmpty={2} )", String.Join(",", faceIds), subject, deleteEmpty);
                }

            }

            EnsureInitialized();

            var requestContent = new SetSubjectRequest
            {
                User = userId,
                FaceIds = faceIds,
                ToSubject = subject,       
            };

            // DeleteEmpty is assigned only when true; a false argument leaves the request's
            // default value.
            if (deleteEmpty)
                requestContent.DeleteEmpty = deleteEmpty;

            var jsonContent = JsonConvert.SerializeObject(requestContent);

            var response = await SendRequest(HttpMethod.Post, String.Format("/set_subject"), jsonContent, "application/json");

            // Example: a 404 with two face ids re-adds both through AddFaces(ids, null), then
            // repeats set_subject once with addMissingFaces false; a 404 on that second call goes
            // to HandleHttpResponseError.
            if (response.StatusCode == HttpStatusCode.NotFound && addMissingFaces && faceIds?.Length > 0 )
            {
                logger.Warn("!! Warning !! Api responded with status code 404 - Not Found. Re-adding faces");
                await AddFaces(faceIds, null);
                await SetSubject(faceIds, subject, deleteEmpty, false);
            }
            else
            {
                HandleHttpResponseError(response);
            }
        }

        private async Task RejectSuspect(string subject, string[] faceIds, bool addMissingFaces = false)
        {
            if(subject == null) throw new ArgumentNullException(nameof(subject));

            if (faceIds == null) throw new ArgumentNullException(nameof(faceIds));

            if (logger.IsDebugEnabled)
            {
                if (faceIds.Length > 3)
                    logger.Debug("RejectSuspect( subject={0}, faceIds={1} .... )", subject, String.Join(",", faceIds.Take(3)));
                else
                    logger.Debug("RejectSuspect( subject={0}, faceIds={1} )", subject, String.Join(",", faceIds));
            }

            EnsureInitialized();

            var requestContent = new RejectSuspectsRequest
            {
                User = userId,
                Subject = subject,
                FaceIds = faceIds,
            };
            var jsonContent = JsonConvert.SerializeObject(requestContent);

            var response = await SendRequest(HttpMethod.Post, String.Format("/reject_suspect"), jsonContent, "application/json");

            // Only the status and the flag are checked, so recovery also runs for an empty faceIds
            // array, which the null check above lets through.
            if(response.StatusCode == HttpStatusCode.NotFound && addMissingFaces)
            {
                logger.Warn("!! Warning !! Api responded with status code 404 - Not Found. Re-adding faces");
                await AddFaces(faceIds, null);
                await RejectSuspect(subject, faceIds, false);
            }
            else
            {
                HandleHttpResponseError(response);
            }
        }

        private async Task ResetSubject(string[] faceIds, bool addMissingFaces = false)
        {
            if (faceIds == null) throw new ArgumentNullException(nameof(faceIds));

            if (logger.IsDebugEnabled)
            {
                if (faceIds.Length > 3)
                    logger.Debug("ResetSubject( {0} ... )", String.Join(",", faceIds.Take(3)));
                else
                    logger.Debug("ResetSubject( {0} )", String.Join(",", faceIds));
            }

            EnsureInitialized();

            // Reset sends only the face ids in the generic request and uses the same one-retry 404
            // recovery.
            var requestContent = new GenericRecognitionRequest
            {
                User = userId,
                FaceIds = faceIds,
            };
            var jsonContent = JsonConvert.SerializeObject(requestContent);

            var response = await SendRequest(HttpMethod.Post, String.Format("/reset_subject"), jsonContent, "application/json");

            if (response.StatusCode == HttpStatusCode.NotFound && addMissingFaces)
            {
                logger.Warn("!! Warning !! Api responded with status code 404 - Not Found. Re-adding faces");
                await AddFaces(faceIds, null);
                await ResetSubject(faceIds, false);
            }
            else
            {
                HandleHttpResponseError(response);
            }
        }

        private async Task UndoRejectSuspect(string[] faceIds, bool addMissingFaces = false)
        {
            if (faceIds == null) throw new ArgumentNullException(nameof(faceIds));

            // Logs every face id, without the three-id limit used elsewhere.
            if (logger.IsDebugEnabled)
                logger.Debug("UndoRejectSuspect( {0} )", String.Join(",", faceIds));

            EnsureInitialized();

            var requestContent = new GenericRecognitionRequest
            {
                User = userId,
                FaceIds = faceIds,
            };
            var jsonContent = JsonConvert.SerializeObject(requestContent);

            var response = await SendRequest(HttpMethod.Post, String.Format("/undo_reject"), jsonContent, "application/json");

            if (response.StatusCode == HttpStatusCode.NotFound && addMissingFaces)
            {
                logger.Warn("!! Warning !! Api responded with status code 404 - Not Found. Re-adding faces");
                await AddFaces(faceIds, null);
                await UndoRejectSuspect(faceIds, false);
            }
            else
            {
                HandleHttpResponseError(response);
            }
        }


        /// <summary>
        /// Public, with recovery off by default, unlike the wrappers above; callers turn it on
        /// through addMissingFaces. Any of the three filters may be null.
        /// </summary>
        public async Task<RecognizedFace[]> GetFaces(string[] faceIds, string[] suspects, string[] subjects, bool addMissingFaces = false )
        {
            if (logger.IsDebugEnabled)
            {
                var strFaceIds = (faceIds != null) ? String.Join(",", faceIds) : null;
                var strSuspects = (suspects != null) ? String.Join(",", suspects) : null;
                var strSubjects = (subjects != null) ? String.Join(",", subjects) : null;

                logger.Debug("GetFaces( faceIds={0}, suspects={1}, subjects={2} )", strFaceIds, strSuspects, strSubjects );
            }

            EnsureInitialized();

            var requestContent = new GenericRecognitionRequest
            {
                User = userId,
                FaceIds = faceIds,
                Suspects = suspects,
                Subjects = subjects,
            };
            var jsonContent = JsonConvert.SerializeObject(requestContent);

            var response = await SendRequestAndParseResponse<RecognizedFace[]>(HttpMethod.Post, String.Format("get_faces"), jsonContent, "application/json");

            // With recovery on, a 404 returns the result of the single retry; otherwise the parsed
            // body is returned after the status check.
            if(response.StatusCode == HttpStatusCode.NotFound && addMissingFaces)
            {
                logger.Warn("!! Warning !! Api responded with status code 404 - Not Found. Re-adding faces");
                await AddFaces(faceIds, null);
                return await GetFaces(faceIds, suspects, subjects, false);
            }
            else
            {
                HandleHttpResponseError(response);
                return response.Body;
            }
        }

        private async Task DeleteFaces(string[] faceIds, bool addMissingFaces = false)
        {
            if (faceIds == null) throw new ArgumentNullException(nameof(faceIds));

            if (logger.IsDebugEnabled)
            {
                if (faceIds.Length > 3)
                    logger.Debug("DeleteFaces( {0} ... )", String.Join(",", faceIds.Take(3)));
                else
                    logger.Debug("DeleteFaces( {0} )", String.Join(",", faceIds));
            }

            EnsureInitialized();

            var requestContent = new GenericRecognitionRequest
            {
                User = userId,
                FaceIds = faceIds,
            };
            var jsonContent = JsonConvert.SerializeObject(requestContent);

            var response = await SendRequest(HttpMethod.Post, String.Format("/delete_faces"), jsonContent, "application/json");

            // On 404 the faces are re-added and the delete is repeated once, so the second call
            // targets faces the service has just registered.
            if (response.StatusCode == HttpStatusCode.NotFound && addMissingFaces)
            {
                logger.Warn("!! Warning !! Api responded with status code 404 - Not Found. Re-adding faces");
                await AddFaces(faceIds, null);
                await DeleteFaces(faceIds, false);
            }
            else
            {
                HandleHttpResponseError(response);
            }
        }

        /// <summary>
        /// targetVersion may be null and is sent as given. There is no 404 recovery, and the parsed
        /// body is returned.
        /// </summary>
        public async Task<FaceTemplateDistributionResponse> GetTemplateDistribution(int? targetVersion)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("GetTemplateDistribution( targetVersion={0} )", targetVersion);
            }

            EnsureInitialized();

            var requestContent = new FaceTemplateDistributionRequest
            {
                User = userId,
                TargetVersion = targetVersion,
            };

            var jsonContent = JsonConvert.SerializeObject(requestContent);

            var response = await SendRequestAndParseResponse<FaceTemplateDistributionResponse>(HttpMethod.Post, String.Format("get_template_distribution"), jsonContent, "application/json");

            HandleHttpResponseError(response);

            return response.Body;
        }
    }
}
