/*
 * Takes a screenshot of the game window for the screen/capture tool. The calling thread queues a
 * coroutine on the main thread and waits up to 10 seconds on a TaskCompletionSource that the
 * coroutine completes. The coroutine waits for the end of the frame so the image includes the UI,
 * may scale it down on the GPU, and writes a JPG under the BepInEx root. It then trims that folder
 * to the newest KeepFiles shots. Exceptions inside the coroutine come back as a result object, not
 * as a thrown error.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValAgentBridge.Tools
{
    public class ScreenTools
    {
        [Lib.GAB.Tools.Tool("screen/capture", Description =
            "Take a screenshot of the game window (menus and HUD included). Saves a JPG and returns its " +
            "file path so it can be opened and viewed.")]
        public object Capture(
            [Lib.GAB.Tools.ToolParameter(Description = "Shrink to at most this width in pixels (default 1280; 0 = full size)")]
            int maxWidth = 1280,
            [Lib.GAB.Tools.ToolParameter(Description = "JPG quality 1-100 (default 80)")]
            int quality = 80)
        {
            // maxWidth is not clamped: 0 or a negative value keeps the full size, because scaling
            // only happens for a positive width smaller than the frame's.
            quality = Mathf.Clamp(quality, 1, 100);
            var tcs = new TaskCompletionSource<object>();
            // The coroutine has to be started on the main thread, so its start is queued; the wait
            // below runs on the caller's thread.
            MainThreadDispatcher.Instance.Enqueue(() =>
            {
                MainThreadDispatcher.Instance.StartCoroutine(CaptureAtEndOfFrame(maxWidth, quality, tcs));
            });
            // On timeout the coroutine may still finish later, writing its file and completing a
            // task whose result is no longer read.
            if (!tcs.Task.Wait(10000))
                return new { success = false, error = "The game did not render a frame in time (loading screen or minimised?)" };
            return tcs.Task.Result;
        }

        private const int KeepFiles = 30;
        private static string Folder => Path.Combine(Paths.BepInExRootPath, "ValAgentBridge", "screenshots");

        // The finished frame, menus and HUD included, can only be read once rendering is done.
        private static IEnumerator CaptureAtEndOfFrame(int maxWidth, int quality, TaskCompletionSource<object> tcs)
        {
            yield return new WaitForEndOfFrame();
            Texture2D frame = null;
            Texture2D scaled = null;
            try
            {
                frame = ScreenCapture.CaptureScreenshotAsTexture();
                var screenWidth = frame.width;
                var screenHeight = frame.height;
                var tex = frame;
                if (maxWidth > 0 && frame.width > maxWidth)
                {
                    var w = maxWidth;
                    // Height keeps the aspect ratio: 1920x1080 with maxWidth 1280 gives 1080 ×
                    // 1280/1920 = 720. Max(1, …) keeps very wide frames from rounding to zero.
                    var h = Mathf.Max(1, Mathf.RoundToInt(frame.height * ((float)maxWidth / frame.width)));
                    var rt = RenderTexture.GetTemporary(w, h, 0);
                    // Blit scales into the temporary render texture, and ReadPixels copies from
                    // whichever render texture is active. So rt is made active only for the read,
                    // and the previous one is restored.
                    var previous = RenderTexture.active;
                    Graphics.Blit(frame, rt);
                    RenderTexture.active = rt;
                    scaled = new Texture2D(w, h, TextureFormat.RGB24, false);
                    scaled.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                    scaled.Apply();
                    RenderTexture.active = previous;
                    RenderTexture.ReleaseTemporary(rt);
                    tex = scaled;
                }

                Directory.CreateDirectory(Folder);
                // The timestamp down to milliseconds keeps names apart within one second and makes
                // them sort by time as plain text, which PruneOldShots depends on.
                var file = Path.Combine(Folder, $"shot-{DateTime.Now:yyyyMMdd-HHmmss-fff}.jpg");
                File.WriteAllBytes(file, tex.EncodeToJPG(quality));
                PruneOldShots();

                tcs.TrySetResult(new
                {
                    success = true,
                    path = file,
                    width = tex.width,
                    height = tex.height,
                    screenWidth = screenWidth,
                    screenHeight = screenHeight,
                });
            }
            catch (Exception ex)
            {
                tcs.TrySetResult(new { success = false, error = ex.Message });
            }
            finally
            {
                // Both textures are released explicitly in every outcome, whether the capture
                // succeeded or threw.
                if (frame != null) Object.Destroy(frame);
                if (scaled != null) Object.Destroy(scaled);
            }
        }

        private static void PruneOldShots()
        {
            // Sorted newest first by name, everything after the first 30 is deleted. A file that
            // cannot be deleted is left for a later run.
            foreach (var old in new DirectoryInfo(Folder).GetFiles("shot-*.jpg")
                .OrderByDescending(f => f.Name).Skip(KeepFiles))
            {
                try { old.Delete(); } catch { }
            }
        }
    }
}
