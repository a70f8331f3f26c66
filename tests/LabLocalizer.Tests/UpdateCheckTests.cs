/*
 * Each test serves a release manifest from ManifestServer on a free local port, passes its address
 * as the UpdateManifestUrl preference, then presses the check button or loads a level and reads
 * the notifications printed. The installed version is compared with the manifest's version, so the
 * outcome depends on whether the manifest is newer, equal, unreachable, failing or malformed.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace LabLocalizer.Tests
{
    [Collection("Core")]
    public class UpdateCheckTests
    {
        /// <summary>
        /// Common start of every information notification from the check; the asserts add the
        /// message after it.
        /// </summary>
        private const string Title = "[Notification] Information: 中文本地化模组 - ";

        [Fact]
        public void NewerReleaseShowsTheUpdateWithItsTitle()
        {
            using ManifestServer server = new ManifestServer(200, "{\"version\": \"1.2.0\", \"title\": \"v1.2.0 新译文\"}");
            using TestGame game = new TestGame(server.Preference);

            Assert.Contains(Title + "中文本地化模组有更新可用:v1.2.0 新译文。", game.Run("press Lab Localizer/检查更新", "wait 1.5"));
            // A newer release is announced again when a level loads, not only on the button.
            Assert.Contains(Title + "中文本地化模组有更新可用:v1.2.0 新译文。", game.Run("level Hub", "wait 2"));
        }

        [Fact]
        public void InstalledReleaseIsReportedOnlyOnACheckByHand()
        {
            using ManifestServer server = new ManifestServer(200, "{\"version\": \"1.0.0\", \"title\": \"v1.0.0\"}");
            using TestGame game = new TestGame(server.Preference);

            Assert.Contains(Title + "已是最新版本", game.Run("press Lab Localizer/检查更新", "wait 1.5"));
            // An equal version is reported on the button, but a level load prints no notification.
            Assert.DoesNotContain("[Notification]", game.Run("level Hub", "wait 2"));
        }

        [Fact]
        public void UnreachableServerShowsTheNetworkWarning()
        {
            using TestGame game = new TestGame();

            // Without a server preference, TestGame's URL points at a port nothing listens on, so
            // the connection fails.
            Assert.Contains("[Notification] Warning: 中文本地化模组 - 无法连接到Github,请检查你的网络连接", game.Run("press Lab Localizer/检查更新", "wait 1.5"));
        }

        /// <summary>
        /// A 404 status and a version that is not a number both end the check without any
        /// notification.
        /// </summary>
        [Theory]
        [InlineData(404, "{\"version\": \"1.2.0\"}")]
        [InlineData(200, "{\"version\": \"latest\"}")]
        public void FailedStatusOrInvalidVersionShowsNothing(int status, string manifest)
        {
            using ManifestServer server = new ManifestServer(status, manifest);
            using TestGame game = new TestGame(server.Preference);

            Assert.DoesNotContain("[Notification]", game.Run("press Lab Localizer/检查更新", "wait 1.5"));
        }

        // Serves the release manifest on this machine.
        private sealed class ManifestServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();

            public ManifestServer(int status, string manifest)
            {
                // FreePort gives a port that is free now and then releases it, so the listener can
                // bind it here.
                string prefix = "http://127.0.0.1:" + TestGame.FreePort() + "/";
                Preference = "UpdateManifestUrl = \"" + prefix + "manifest.json\"";
                listener.Prefixes.Add(prefix);
                listener.Start();
                // The loop answers every request with the same status and body until Dispose
                // closes the listener.
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context = await listener.GetContextAsync();
                        byte[] body = Encoding.UTF8.GetBytes(manifest);
                        context.Response.StatusCode = status;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
            }

            public string Preference { get; }

            public void Dispose()
            {
                listener.Close();
            }
        }
    }
}
