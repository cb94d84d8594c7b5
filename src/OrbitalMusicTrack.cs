/*
 * Represents one audio file from the songs folder and loads it into a Unity AudioClip through an
 * asynchronous UnityWebRequest. Loading works as a polled state machine. BeginLoad starts a
 * request and sets Loading. UpdateLoad is then called repeatedly until the request finishes, and
 * it either stores the clip and sets Loaded or records a message and sets Failed. The request and
 * its operation are disposed as soon as loading ends. File length and last-write ticks are kept so
 * a rescan can tell whether the file on disk is unchanged.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace OrbitalMusic
{
    public sealed class OrbitalMusicTrack
    {
        /// <summary>
        /// Non-null only while a load is in progress; CleanupRequest clears both.
        /// </summary>
        private UnityWebRequest request;
        private UnityWebRequestAsyncOperation asyncOperation;

        public OrbitalMusicTrack(
            string id,
            string displayName,
            string relativePath,
            string fullPath,
            long fileLength,
            long lastWriteTicks)
        {
            Id = id;
            DisplayName = displayName;
            RelativePath = relativePath;
            FullPath = fullPath;
            FileLength = fileLength;
            LastWriteTicks = lastWriteTicks;
            LoadState = OrbitalMusicTrackLoadState.NotRequested;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public string RelativePath { get; }
        public string FullPath { get; }
        public long FileLength { get; }
        public long LastWriteTicks { get; }
        public AudioClip Clip { get; private set; }
        public OrbitalMusicTrackLoadState LoadState { get; private set; }
        public string FailureMessage { get; private set; }
        /// <summary>
        /// Reads 0 until a clip has loaded.
        /// </summary>
        public float DurationSeconds => Clip == null ? 0f : Clip.length;

        /// <summary>
        /// Both values must match: a file of the same size but with different write ticks counts as
        /// changed.
        /// </summary>
        public bool MatchesFile(long fileLength, long lastWriteTicks)
        {
            return FileLength == fileLength && LastWriteTicks == lastWriteTicks;
        }

        public void BeginLoad()
        {
            // Only Loaded and Loading return early. Failed and NotRequested start a new request,
            // so BeginLoad can also retry a failed track directly.
            if (LoadState == OrbitalMusicTrackLoadState.Loaded || LoadState == OrbitalMusicTrackLoadState.Loading)
            {
                return;
            }

            // A missing file fails at once and creates no request.
            if (!File.Exists(FullPath))
            {
                Fail("File does not exist.");
                return;
            }

            try
            {
                // Uri turns the absolute path into a file URI for the web request; if Uri cannot
                // parse the path it throws, and the catch below marks the track Failed.
                Uri uri = new Uri(FullPath);
                request = UnityWebRequestMultimedia.GetAudioClip(uri.AbsoluteUri, AudioType.OGGVORBIS);
                DownloadHandlerAudioClip handler = request.downloadHandler as DownloadHandlerAudioClip;
                if (handler != null)
                {
                    // With streaming off, the clip is loaded whole rather than streamed during
                    // playback.
                    handler.streamAudio = false;
                }

                asyncOperation = request.SendWebRequest();
                FailureMessage = null;
                LoadState = OrbitalMusicTrackLoadState.Loading;
            }
            catch (Exception exception)
            {
                // Disposes a request created before the exception, so a failed start leaves
                // nothing live.
                CleanupRequest();
                Fail(exception.Message);
            }
        }

        public bool UpdateLoad()
        {
            if (LoadState != OrbitalMusicTrackLoadState.Loading)
            {
                return false;
            }

            // A request still in flight returns false, meaning the load has not finished and the
            // caller should poll again.
            if (asyncOperation != null && !asyncOperation.isDone)
            {
                return false;
            }

            try
            {
                // Reached if CleanupRequest ran during Loading: the state stays Loading, so the
                // next poll reports the request as lost.
                if (request == null)
                {
                    Fail("Load request was lost.");
                    return true;
                }

                if (request.result != UnityWebRequest.Result.Success)
                {
                    // Prefers Unity's own error text and falls back to a fixed message when it is
                    // empty.
                    Fail(string.IsNullOrEmpty(request.error) ? "Unity audio request failed." : request.error);
                    return true;
                }

                Clip = DownloadHandlerAudioClip.GetContent(request);
                if (Clip == null)
                {
                    Fail("Unity returned no AudioClip.");
                    return true;
                }

                // The clip takes the track's display name.
                Clip.name = DisplayName;
                FailureMessage = null;
                LoadState = OrbitalMusicTrackLoadState.Loaded;
                return true;
            }
            catch (Exception exception)
            {
                Fail(exception.Message);
                return true;
            }
            finally
            {
                // Runs after each return inside the try, so the request is disposed once loading
                // finishes, whether it succeeded or failed.
                CleanupRequest();
            }
        }

        /// <summary>
        /// Only a Failed track goes back to NotRequested; other states are left untouched.
        /// </summary>
        public void ResetFailedLoad()
        {
            if (LoadState != OrbitalMusicTrackLoadState.Failed)
            {
                return;
            }

            FailureMessage = null;
            LoadState = OrbitalMusicTrackLoadState.NotRequested;
        }

        /// <summary>
        /// Public, so it can also run while a load is in progress; see the lost-request path in
        /// UpdateLoad.
        /// </summary>
        public void CleanupRequest()
        {
            asyncOperation = null;
            if (request != null)
            {
                request.Dispose();
                request = null;
            }
        }

        private void Fail(string message)
        {
            // A null or empty message is replaced, so a Failed track always carries readable text.
            FailureMessage = string.IsNullOrEmpty(message) ? "Unknown audio loading failure." : message;
            LoadState = OrbitalMusicTrackLoadState.Failed;
        }
    }
}
