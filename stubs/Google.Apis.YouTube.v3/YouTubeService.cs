// Stands in for the NuGet package Google.Apis.YouTube.v3 (not served here): only the members that
// symevia calls. The resumable upload itself is the served Google.Apis' ResumableUpload.
using System;
using System.Collections.Generic;
using System.IO;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util;
using Google.Apis.YouTube.v3.Data;
using Newtonsoft.Json;

namespace Google.Apis.YouTube.v3
{
    public class YouTubeService : BaseClientService
    {
        public static class Scope
        {
            public const string YoutubeUpload = "https://www.googleapis.com/auth/youtube.upload";
        }

        public YouTubeService(Initializer initializer) : base(initializer)
        {
            Videos = new VideosResource(this);
        }

        public virtual VideosResource Videos { get; }

        public override string Name => "youtube";

        // YOUTUBE_BASE_URI points the service elsewhere, such as at the upload stand-in in stubs/.
        public override string BaseUri =>
            Environment.GetEnvironmentVariable("YOUTUBE_BASE_URI") ?? "https://youtube.googleapis.com/";

        public override string BasePath => "";

        public override IList<string> Features => new string[0];
    }

    public class VideosResource
    {
        private readonly YouTubeService service;

        public VideosResource(YouTubeService service)
        {
            this.service = service;
        }

        public virtual InsertMediaUpload Insert(Video body, string part, Stream stream, string contentType)
        {
            return new InsertMediaUpload(service, body, part, stream, contentType);
        }

        public class InsertMediaUpload : ResumableUpload<Video, Video>
        {
            public InsertMediaUpload(YouTubeService service, Video body, string part, Stream stream, string contentType)
                : base(service, "/upload/youtube/v3/videos", "POST", stream, contentType)
            {
                Part = part;
                Body = body;
            }

            /// <summary>
            /// Only part is declared, unlike the library's InsertMediaUpload, which also declares
            /// optional query parameters such as notifySubscribers, so this stub cannot send them.
            /// </summary>
            [RequestParameter("part", RequestParameterType.Query)]
            public virtual string Part { get; private set; }
        }
    }
}

namespace Google.Apis.YouTube.v3.Data
{
    /// <summary>
    /// Only id, snippet and status are declared, unlike the library's Video, which has many more
    /// properties, so any other field in an answer is dropped when read into this class.
    /// </summary>
    public class Video
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("snippet")]
        public virtual VideoSnippet Snippet { get; set; }

        [JsonProperty("status")]
        public virtual VideoStatus Status { get; set; }
    }

    public class VideoSnippet
    {
        [JsonProperty("title")]
        public virtual string Title { get; set; }

        [JsonProperty("description")]
        public virtual string Description { get; set; }
    }

    public class VideoStatus
    {
        [JsonProperty("privacyStatus")]
        public virtual string PrivacyStatus { get; set; }
    }
}
