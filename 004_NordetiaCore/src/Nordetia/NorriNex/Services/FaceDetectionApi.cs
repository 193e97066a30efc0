/*
 * Client for a remote job queue. Initialize sets the base address, the user id and whether the
 * server reads images by path. EnqueueImage posts one image to /queue_image, either as a "file:"
 * URL or as base64 bytes, with an optional rotation, and returns the job handle. GetJobStatus
 * posts handles to /job_status. The WaitFor methods poll that endpoint every 500 ms until no job
 * reports "pending". Initialize must be called before any of the other methods.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

using NLog;
using Nordetia.Core.Services.Api;

using Newtonsoft.Json;
using System.Linq;

namespace Nordetia.NorriNex.Services
{
	public class FaceDetectionApi : BaseApi, IFaceDetectionApi
	{
		private static ILogger logger = LogManager.GetCurrentClassLogger();

		private string userId;
		/// <summary>
		/// When true, the server opens the image itself, so only a "file:" URL is sent instead of
		/// the file contents.
		/// </summary>
		private bool localApi;

		/// <summary>
		/// 90 seconds, applied by Init when the HttpClient is built.
		/// </summary>
		protected override TimeSpan RequestTimeout => TimeSpan.FromSeconds(90);

		/// <summary>
		/// Init ignores repeat calls, but userId and localApi are overwritten on every call.
		/// </summary>
		public void Initialize(string apiUrl, string userId, bool localApi)
		{
			Init(apiUrl);
			this.userId = userId;
			this.localApi = localApi;
		}
		public async Task<string> EnqueueImage(string filePath, int? exifOrientation )
		{
			logger.Debug("EnqueueImage({0})", filePath);

			EnsureInitialized();

			var requestBody = new EnqueueImageRequest
			{
				UserId = this.userId
			};
			// Rotation is only set when an orientation is supplied.
			if (exifOrientation.HasValue)
				requestBody.Rotation = ExifOrientationToApiRotation(exifOrientation.Value);
			
			if(localApi)
				requestBody.Url = "file:" + filePath;
			else
			{
	            // Reads the whole file into memory; base64 grows it by about a third, so 3 bytes
	            // become 4 characters.
	            string base64FileContent = Convert.ToBase64String(File.ReadAllBytes(filePath));
	            requestBody.Image = base64FileContent;
			}
			var bodyJson = JsonConvert.SerializeObject(requestBody);
		    bool done = true;

            string handle = null;

		    do
		    {
		        // The same body is resent on each attempt. RaiseApiException throws, so the code
		        // after it only runs on a successful response.
		        var responseModel = await SendRequestAndParseResponse<EnqueueImageResponse>(HttpMethod.Post, "/queue_image", bodyJson);
		        if (!responseModel.Success)
		            RaiseApiException(responseModel);
		        // A null handle with Retry set waits 1.5 s and loops again, for as long as the
		        // server keeps asking. Without Retry the loop ends and null is returned.
		        if (responseModel.Body.Handle == null)
		        {
		            if (responseModel.Body.Retry)
		            {
		                logger.Info("Enqueue failed. Will retry..");
		                await Task.Delay(1500);
                        done = false;
                    }
                    else
                        done = true;
		        }
                else
                {
                    logger.Debug("handle=>{0}", responseModel.Body.Handle);
                    handle = responseModel.Body.Handle;
                    done = true;
                }
		    } while (!done);


			return handle;
		}
		/// <summary>
		/// Single-handle form that wraps the batch call and returns its first entry.
		/// </summary>
		public async Task<JobStatusResponse> GetJobStatus(string jobHandle)
		{
			var result = await GetJobStatus(new []{jobHandle});
		    return result[0];
		}
        public async Task<JobStatusResponse[]> GetJobStatus(string[] jobHandles)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("GetDetectionResults( {0} )", String.Join(",", jobHandles));
            }
            EnsureInitialized();

            var requestBody = new JobStatusRequest()
            {
                Handles = jobHandles
            };
            var bodyJson = JsonConvert.SerializeObject(requestBody);

            var jobStatusResponses = new List<JobStatusResponse>();

            var responseModel = await SendRequestAndParseResponse<JobStatusResponse[]>(HttpMethod.Post, "/job_status", bodyJson);
            if (!responseModel.Success)
                RaiseApiException(responseModel);

            // Both branches add the entry, so every response is kept in the server's order;
            // statuses other than "done" or "pending" only add a warning that includes the
            // server's reason.
            foreach (var jobStatusResponse in responseModel.Body)
            {
                switch (jobStatusResponse.Status)
                {
                    case "done":
                    case "pending":
                        jobStatusResponses.Add(jobStatusResponse);
                        break;

                    default:
                        {
                            logger.Warn($"The job Id '{jobStatusResponse.Handle}' was flagged as '{jobStatusResponse.Status}' by the server. Reason: '{jobStatusResponse.Reason}'");
                            jobStatusResponses.Add(jobStatusResponse);
                        }
                        break;

                }
            }

            return jobStatusResponses.ToArray();
        }
        /// <summary>
        /// Any status other than "pending", including error statuses, ends the loop. Each check is
        /// a separate request sent 500 ms after the last.
        /// </summary>
        public async Task<JobStatusResponse> WaitForJobToFinish(string jobHandle)
		{
			var jobResponse = await GetJobStatus(jobHandle);
			while(jobResponse.Status == "pending")
			{
				await Task.Delay(500);
				jobResponse = await GetJobStatus(jobHandle);
			}

			return jobResponse;
		}

        public async Task<JobStatusResponse[]> WaitForJobsToFinish(string[] jobHandles)
        {
            var jobResponse = await GetJobStatus(jobHandles);

            // Null entries count as not pending. Statuses ["done","pending"] keep polling;
            // ["done","failed"] return.
            while(jobResponse.Any(r=>r?.Status=="pending"))
            {
                await Task.Delay(500);
                jobResponse = await GetJobStatus(jobHandles);
            }

            return jobResponse;
        }

        /// <summary>
        /// Maps EXIF orientations 0 to 8 onto API rotation codes 0 to 3, giving each mirrored
        /// orientation the same code as its partner. Any other value maps to 0; for example, 6 maps
        /// to 3.
        /// </summary>
        private int ExifOrientationToApiRotation(int exifOrientation)
		{
			switch (exifOrientation)
			{
				case 0: // Undefined
				case 1: // Upper Left
				case 2: // Upper Right
					return 0;

				case 3: // Lower Right
				case 4: // Lower Left
					return 2;

				case 5: // Left Top
				case 6: // Right Top
					return 3;

				case 7: // Right Bottom
				case 8: // Left Bottom
					return 1;

				default:
					return 0;

			}
		}
    }
}
