/*
 * Sends images to a face detection HTTP service and reads back the status of the resulting jobs.
 * Initialize passes the service URL to the base class and stores the user id and local mode that
 * EnqueueImage puts into each request. EnqueueImage posts one image and returns a job handle.
 * GetJobStatus posts a list of handles and returns their statuses. The two wait methods call
 * GetJobStatus every 500 ms until no job reports "queued".
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Nordetia.Core.Services.Api;
using HandleListRequests;
using HandleRetryRequests;
using ImageRequests;
using NLog;
using Newtonsoft.Json;

namespace Nordetia.NorriNex.Services
{
    public class FaceDetectionApi : BaseApi, IFaceDetectionApi
    {
        private static readonly ILogger _log = LogManager.GetCurrentClassLogger();
        private string _userId;
        private bool _localApi;

        protected override TimeSpan RequestTimeout => TimeSpan.FromSeconds(90);

        /// <summary>
        /// Calling this again replaces the URL, user id and mode used by later requests.
        /// </summary>
        public void Initialize(string apiUrl, string userId, bool localApi)
        {
            Init(apiUrl);
            _userId = userId;
            _localApi = localApi;
        }

        /// <summary>
        /// A null exifOrientation leaves Rotation unset. Errors from reading the file or from
        /// RaiseApiException reach the caller.
        /// </summary>
        public async Task<string> EnqueueImage(string filePath, int? exifOrientation)
        {
            _log.Debug("EnqueueImage() filePath={0}", filePath);
            EnsureInitialized();

            string jobHandle = null;
            var queueRequestBody = new ImageRequest
            {
                UserId = _userId
            };

            // image rotation
            if (exifOrientation.HasValue)
                queueRequestBody.Rotation = MapOrientationToDegree(exifOrientation.Value);

            if (_localApi)
            {
                // send file path
                queueRequestBody.Url = $"{AppDomain.CurrentDomain.BaseDirectory}{filePath}";
            }
            else
            {
                // send file content as Base64
                var fileContent = Convert.ToBase64String(File.ReadAllBytes(filePath));
                queueRequestBody.Image = fileContent;
                fileContent = null;
            }

            var jsonRequest = JsonConvert.SerializeObject(queueRequestBody);
            var success = true;
            // The same serialized request is posted again for as long as the service returns no
            // handle with Retry set, with a 1.5 s pause each time and no limit on attempts.
            do
            {
                var response = await SendRequestAndParseResponse<HandleRetryRequest>(
                    HttpMethod.Post,
                    "FaceDetection/QueueJob",
                    jsonRequest);

                // A failed response goes to RaiseApiException before Body is read.
                if (!response.Success)
                    RaiseApiException(response);

                // A null handle with Retry false ends the loop and returns a null handle.
                if (response.Body.Handle == null)
                {
                    if (response.Body.Retry)
                    {
                        _log.Info("Queue is full, retrying.");
                        Thread.Sleep(1500);
                        success = false;
                        // The continue jumps to the while check, and because success is false the
                        // loop posts again.
                        continue;
                    }
                    success = true;
                }
                else
                {
                    _log.Debug("EnqueueImage() jobHandle={0}", response.Body.Handle);
                    jobHandle = response.Body.Handle;
                    success = true;
                }
            } while (!success);

            return jobHandle;
        }


        /// <summary>
        /// Wraps the handle in a one-element array and takes element 0, so it relies on the service
        /// answering with at least one entry.
        /// </summary>
        public async Task<JobStatusResponse> GetJobStatus(string jobHandle)
        {
            var jobResult = await GetJobStatus(new[] {jobHandle});
            return jobResult[0];
        }

        public async Task<JobStatusResponse[]> GetJobStatus(string[] jobHandles)
        {
            // The check means the handles are only joined into a string when debug logging is on.
            if (_log.IsDebugEnabled)
            {
                _log.Debug("GetJobStatus() jobHandle = {0}", String.Join(",", jobHandles));
            }

            EnsureInitialized();

            var jsonRequest = JsonConvert.SerializeObject(new HandleListRequest
            {
                Handles = jobHandles
            });

            var results = new List<JobStatusResponse>();
            var response = await SendRequestAndParseResponse<JobStatusResponse[]>(
                HttpMethod.Post,
                "FaceDetection/status",
                jsonRequest);

            if (!response.Success)
                RaiseApiException(response);

            var jobResponseArray = response.Body;
            foreach (var jobResponse in jobResponseArray)
            {
                var status = jobResponse.Status;
                // Every status other than "not_found" and "queued" is logged as a warning,
                // including finished jobs. Each entry is added to the results whatever its status.
                if (status != "not_found" && status != "queued")
                {
                    _log.Warn($"GetJobStatus() handle={jobResponse.Handle} status={jobResponse.Status} reason={jobResponse.Reason}");
                }
                results.Add(jobResponse);
            }

            return results.ToArray();
        }

        /// <summary>
        /// The wait ends on any status other than "queued", so "not_found" also ends it.
        /// </summary>
        public async Task<JobStatusResponse> WaitForJobToFinish(string jobHandle)
        {
            var jobStatus = await GetJobStatus(jobHandle);

            while (jobStatus.Status == "queued")
            {
                Thread.Sleep(500);
                jobStatus = await GetJobStatus(jobHandle);
            }

            return jobStatus;
        }

        public async Task<JobStatusResponse[]> WaitForJobsToFinish(string[] jobHandles)
        {
            var jobStatuses = await GetJobStatus(jobHandles);

            // The ?. operator lets null entries count as not queued instead of throwing.
            while (jobStatuses.Any(j => j?.Status == "queued"))
            {
                Thread.Sleep(500);
                jobStatuses = await GetJobStatus(jobHandles);
            }

            return jobStatuses;
        }

        /// <summary>
        /// Returns a value from 0 to 3, not degrees; for example, orientation 3 gives 2, 6 gives 3
        /// and 8 gives 1. Each mirrored EXIF value (2, 4, 5, 7) gets the same result as its
        /// unmirrored neighbour, so mirroring is not passed on. Unknown values give 0.
        /// </summary>
        private int MapOrientationToDegree(int exifOrientation)
        {
            // map orientation values (EXIF)
            switch (exifOrientation)
            {
                case 0:
                case 1:
                case 2:
                    return 0;
                case 3:
                case 4:
                    return 2;
                case 5:
                case 6:
                    return 3;
                case 7:
                case 8:
                    return 1;
                default:
                    return 0;
            }
        }
    }
}
