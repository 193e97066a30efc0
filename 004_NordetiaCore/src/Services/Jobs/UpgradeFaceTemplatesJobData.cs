/*
 * Plain data holder for a face-template upgrade run over one library, recording which folders are
 * finished and a running count of processed image files.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using MvvmCross;
using Nordetia.Core.Services.DataStore;
using Nordetia.Core.Services.Entities;
using Nordetia.Core.Services.FileProcessing;
using Nordetia.Core.Services.Platform;
using Nordetia.Repository.Models;
using Newtonsoft.Json;
using NLog;
using Zejji.Entity;
using Microsoft.EntityFrameworkCore;
using Nordetia.Core.Services.Api;

namespace Nordetia.Core.Services.Jobs
{
    public class UpgradeFaceTemplatesJobData
    {
        public long LibraryId { get; set; }
        /// <summary>
        /// Because this is a set, adding the same folder id twice keeps one entry; the property is
        /// null until it is assigned.
        /// </summary>
        public HashSet<int> CompletedFolderIds { get; set; }
        public int ProcessedImageFileCount { get; set; }
    }
}
