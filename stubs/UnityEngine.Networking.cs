/*
 * Stand-in for Unity's UnityWebRequest audio loading. A request for a file URI reads the file and
 * decodes it with the NVorbis package; the clip it yields carries the decoded length. The request
 * counts as done once the stand-in clock has moved past the moment it was sent.
 */
using System;
using System.IO;
using NVorbis;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip audioClip;

        public bool streamAudio;

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public class UnityWebRequestAsyncOperation
    {
        internal float sentAt;

        public bool isDone => Time.realtimeSinceStartup > sentAt;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        internal string url;

        public DownloadHandler downloadHandler { get; internal set; }
        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>
        /// This stub decodes the whole file before returning and sets result at once, while Unity's
        /// request runs in the background and keeps result at InProgress until it finishes.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            string path = new Uri(url).LocalPath;
            if (!File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else
            {
                try
                {
                    using VorbisReader reader = new(path);
                    float[] buffer = new float[4096 * reader.Channels];
                    long frames = 0;
                    int read;
                    while ((read = reader.ReadSamples(buffer, 0, buffer.Length)) > 0)
                    {
                        frames += read / reader.Channels;
                    }
                    ((DownloadHandlerAudioClip)downloadHandler).audioClip = new AudioClip(Path.GetFileName(path), (float)frames / reader.SampleRate);
                    result = Result.Success;
                }
                catch (Exception exception)
                {
                    result = Result.DataProcessingError;
                    error = exception.Message;
                }
            }
            return new UnityWebRequestAsyncOperation { sentAt = Time.realtimeSinceStartup };
        }

        /// <summary>
        /// Empty here, while Unity's Dispose frees the request's native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new() { url = uri, downloadHandler = new DownloadHandlerAudioClip() };
    }
}
