using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using Game;
using UnityEngine;
using Xunit;
using Host = DownloadSceneHost.Program;

namespace Tests
{
    /// <summary>
    /// The tests share statics (Application paths, UrlDefine, DownLoadSceneManager, PlayerLoop), so
    /// none of them may run at the same time.
    /// </summary>
    [CollectionDefinition("Scene", DisableParallelization = true)]
    public class SceneCollection
    {
    }

    // The download scene's jobs, run by the example host's scene on the engine stand-in's player
    // loop, against the game server stand-in over data written into a temp folder.
    [Collection("Scene")]
    public class DownloadSceneTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own tree.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "scene-" + Guid.NewGuid().ToString("N"));
        private readonly string platform = AssetFiles.GetPlatformName();
        /// <summary>
        /// The port is picked first because php.cfg and the channel file both embed it.
        /// </summary>
        private readonly int port = NetworkTests.FreePort();
        private readonly GameServer.GameServer server;
        private readonly List<string> panels = new List<string>();
        private DownLoadSceneManager scene;

        public DownloadSceneTests()
        {
            // Every path the scene reads or writes now lies under this test's root.
            Application.streamingAssetsPath = root + "/StreamingAssets";
            Application.persistentDataPath = root + "/persistent";
            Application.version = "1.0.0";
            ChannelSdk.channel = "test";
            File.WriteAllText(Directory.CreateDirectory(root + "/StreamingAssets").FullName + "/php.cfg",
                "AllUrlInfoPHPUrl=http://127.0.0.1:" + port + "/php/all_url_info.php\nClientID=1\nFormalChannel=true\n");
            WriteChannel(0);
            // Streaming holds version 1 with ui "v1" and the server holds version 2 with "v2". A
            // first run therefore copies v1, then updates to v2.
            WriteBundles(StreamingBundles, 1, "v1", "logic1");
            WriteBundles(ServerBundles, 2, "v2", "logic2");
            // URLs under /cdn/AssetBundles/<platform>/ map to ServerBundles.
            server = new GameServer.GameServer(port, root + "/server");
            NewScene();
        }

        public void Dispose()
        {
            server.Dispose();
            PlayerLoop.Clear();
            Directory.Delete(root, true);
        }

        private string StreamingBundles
        {
            get { return root + "/StreamingAssets/AssetBundles/" + platform; }
        }

        private string ServerBundles
        {
            get { return root + "/server/cdn/AssetBundles/" + platform; }
        }

        private string LocalBundles
        {
            // Copied and downloaded bundles both land in this folder.
            get { return root + "/persistent/asset_bundle_compressed/AssetBundles/" + platform; }
        }

        // A new start of the game: the statics that a process starts with, and a fresh scene.
        private void NewScene()
        {
            // These statics outlive a scene. Without resetting them, a second run would start with
            // the manifest flagged as loaded and a channel already set.
            PlayerLoop.Clear();
            DownLoadSceneManager.m_GameChannelID = string.Empty;
            DownLoadSceneManager.m_assembly = null;
            DownLoadSceneManager.SetCheckingReCopyAndUpdateAllAssetBundle(false);
            DownLoadSceneManager.SetNeedReCopyAndUpdateAllAssetBundle(false);
            UrlDefine.IsManifestFileLoaded = false;
            DataEyeCensus.calls.Clear();
            panels.Clear();
            scene = Host.BuildScene();
        }

        private void WriteChannel(int serverMaintains)
        {
            // The version, dictionary and three config URLs all sit under this base plus the
            // platform folder.
            string files = "http://127.0.0.1:" + port + "/cdn/AssetBundles/";
            File.WriteAllText(Directory.CreateDirectory(root + "/server/channels").FullName + "/test.txt",
                "UrlSystemNotice=http://127.0.0.1:" + port + "/notice.txt\nUrlServerInfo=http://127.0.0.1:" + port + "/servers.txt\n" +
                "AssetBundleFileBaseBaseUrl=" + files + "\nAssetBundleVersionUrl=" + files + platform + "/asset_bundle_version.txt\n" +
                "UrlAssetBundleNameDic=" + files + platform + "/dictionary_file.txt\n" +
                "ScriptInGameObjectInfoFileUrl=" + files + platform + "/allScriptInGameObjectInfo.txt\n" +
                "ScriptVariableInfoFileUrl=" + files + platform + "/allVariableInfo.txt\n" +
                "ButtonInGameObjectInfoFileUrl=" + files + platform + "/ButtonInGameObjectInfo.txt\n" +
                "GamePackageUrl=http://127.0.0.1:" + port + "/game.apk\nVersionCode=1000\n" +
                "ServerMaintains=" + serverMaintains + "\nEnableSRDebugerByUrlPHP=false\n");
        }

        internal static byte[] Gzip(byte[] bytes)
        {
            // ToArray runs after the GZipStream is disposed, because the GZip footer is written
            // only on dispose. ToArray still works on the closed MemoryStream.
            MemoryStream output = new MemoryStream();
            using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
            {
                gzip.Write(bytes, 0, bytes.Length);
            }
            return output.ToArray();
        }

        private static byte[] Bundle(string entry, byte[] content)
        {
            MemoryStream output = new MemoryStream();
            using (ZipArchive archive = new ZipArchive(output, ZipArchiveMode.Create))
            using (Stream stream = archive.CreateEntry(entry).Open())
            {
                stream.Write(content, 0, content.Length);
            }
            return output.ToArray();
        }

        // A bundles' folder: its version file, the ui and logic bundles and the manifest (GZip'd, as
        // zip=c says), the dictionary and the three config files.
        private void WriteBundles(string folder, int version, string ui, string logic)
        {
            Directory.CreateDirectory(folder);
            WriteVersion(folder, version, "2026-12-01 10:00:00", ui, logic);
            File.WriteAllBytes(folder + "/ui.unity3d", Gzip(Bundle("ui", Encoding.UTF8.GetBytes(ui))));
            // The logic bundle carries the real Alriza_logicScript.dll from the test output. The
            // scene loads Game.LoadAssetsSync from it once the bundles are in place.
            File.WriteAllBytes(folder + "/logic_script_dll.unity3d", Gzip(Bundle("Alriza_logicScript",
                File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Alriza_logicScript.dll")))));
            File.WriteAllBytes(folder + "/" + platform, Gzip(Bundle("AssetBundleManifest", Encoding.UTF8.GetBytes("manifest " + version))));
            // The dictionary maps assetN to ui.unity3d, so asset1 or asset2 shows which version's
            // dictionary was loaded.
            File.WriteAllText(folder + "/dictionary_file.txt", "panel=ui.unity3d\nasset" + version + "=ui.unity3d\n");
            foreach (string config in new[] { "allScriptInGameObjectInfo.txt", "allVariableInfo.txt", "ButtonInGameObjectInfo.txt" })
            {
                File.WriteAllText(folder + "/" + config, config + " " + version);
            }
        }

        private static void WriteVersion(string folder, int version, string time, string ui, string logic)
        {
            // Each bundle value is a hash before the comma and a size after it. The v1 and v2
            // hashes differ, so both bundles need updating.
            File.WriteAllText(folder + "/asset_bundle_version.txt", "time=" + time + "\ncount=2\nhash=h" + version + "\nzip=c\nversion=" + version +
                "\nui.unity3d=" + ui + ",100\nlogic_script_dll.unity3d=" + logic + ",2000\n");
        }

        // Runs the player loop, answering each notify panel, until the scene ends or `until` holds.
        private void Run(bool ok = true, Func<bool> until = null)
        {
            // The deadline is wall-clock time, so a hang fails the test with the scene's lines
            // instead of looping forever.
            DateTime deadline = DateTime.Now.AddSeconds(20);
            // The loop stops when `until` holds or RunFrame returns false, which is when the scene
            // has ended. Each frame is given 0.25 as its step.
            while ((until == null || false == until()) && PlayerLoop.RunFrame(0.25f))
            {
                Assert.True(DateTime.Now < deadline, "the scene hangs: " + string.Join(" / ", scene.m_TextList.lines));
                // The panel is answered in the same frame it appears. Its text is kept so tests
                // can count and match panels.
                if (scene.m_notifyPanel.activeSelf)
                {
                    panels.Add(scene.m_notifyTextLabel.text);
                    if (ok)
                    {
                        scene.NotifyPanelOkButtonCallback();
                    }
                    else
                    {
                        scene.NotifyPanelCancelButtonCallback();
                    }
                }
                // The short sleep gives the background download tasks time to finish between
                // frames.
                Thread.Sleep(1);
            }
            // If `until` was given, it must hold here; otherwise the scene ended before reaching
            // it.
            Assert.True(until == null || until(), "the scene ended first: " + string.Join(" / ", scene.m_TextList.lines));
        }

        private void RunFor(float seconds)
        {
            // The time is measured on PlayerLoop.time, not the wall clock.
            float end = PlayerLoop.time + seconds;
            Run(until: () => PlayerLoop.time > end);
        }

        private bool Said(string line)
        {
            // Matches by prefix, so a line that carries extra text after the message still counts.
            return scene.m_TextList.lines.Any(l => l.StartsWith(line));
        }

        private string Local(string path)
        {
            return File.ReadAllText(root + "/persistent/" + path);
        }

        private static string Unzipped(string bundlePath, string entry)
        {
            // The saved bundle has had its GZip removed, so CreateFromFile reads the zip directly.
            return ((TextAsset)AssetBundle.CreateFromFile(bundlePath).LoadAsset(entry)).text;
        }

        [Fact]
        public void FirstRunCopiesAndUpdatesThenLaterRunsOnlyUpdate()
        {
            // The first run copies v1 from streaming, and its single panel offers the update to
            // v2. The panel is answered OK, so every local file ends up at version 2.
            Run();
            Assert.Equal("Init", Application.loadedLevelName);
            Assert.True(Said("初始化 (不消耗流量)"));
            Assert.Single(panels);
            Assert.Contains("有新的资源包需要下载更新", panels[0]);
            Assert.Equal("v2", Unzipped(LocalBundles + "/ui.unity3d", "ui"));
            Assert.Equal("manifest 2", Unzipped(LocalBundles + "/" + platform, "AssetBundleManifest"));
            Assert.Equal(File.ReadAllText(ServerBundles + "/asset_bundle_version.txt"), Local("alriza/asset_bundle_version.txt"));
            Assert.Equal("allVariableInfo.txt 2", Local("alriza/allVariableInfo.txt"));
            Assert.Equal("ui.unity3d", AssetFiles.m_AssetBundleNameDic["asset2"]);
            Assert.Equal("Game.LoadAssetsSync", DownLoadSceneManager.m_assembly.GetType("Game.LoadAssetsSync").FullName);
            Assert.True(UrlDefine.IsManifestFileLoaded);
            Assert.Equal(new[] { "GAInit test" }, DataEyeCensus.calls);

            NewScene();
            // The second run answers any panel with Cancel, which would quit. It still reaches
            // Init, so no panel appeared and neither copy nor update ran.
            Run(ok: false);
            Assert.Equal("Init", Application.loadedLevelName);
            Assert.Empty(panels);
            Assert.False(Said("初始化 (不消耗流量)"));
            Assert.True(UrlDefine.IsManifestFileLoaded);
        }

        [Fact]
        public void CancellingTheDownloadQuits()
        {
            // Cancelling the update panel quits before any level loads, leaving the copied v1 in
            // place.
            Run(ok: false);
            Assert.True(Application.quitCalled);
            Assert.Null(Application.loadedLevelName);
            Assert.Equal("v1", Unzipped(LocalBundles + "/ui.unity3d", "ui"));
        }

        [Theory]
        [InlineData("channel", "渠道 other 没有配置，请检查配置")]
        [InlineData("server", "渠道配置有误，请检查网络连接")]
        [InlineData("version", "下载失败，请检查网络连接")]
        [InlineData("bundle", "下载失败，请检查网络连接")]
        [InlineData("dictionary", "下载失败，请检查网络连接")]
        public void ErrorsAreReported(string failing, string notify)
        {
            // Each case breaks one step. An unknown channel makes the server answer with an empty
            // body, a disposed server refuses the POST, and a deleted file gets a 404.
            if (failing == "channel")
            {
                ChannelSdk.channel = "other";
            }
            else if (failing == "server")
            {
                server.Dispose();
            }
            else
            {
                File.Delete(ServerBundles + (failing == "version" ? "/asset_bundle_version.txt" : failing == "bundle" ? "/ui.unity3d" : "/dictionary_file.txt"));
            }
            // Once the message appears, five more seconds of loop time show the flow stays stopped
            // there.
            Run(until: () => Said(notify));
            // the flow stops there, with the message on the label
            RunFor(5);
            Assert.StartsWith(notify, scene.m_TextNotifyLabel.text);
            Assert.Null(Application.loadedLevelName);
            if (failing == "bundle")
            {
                // the next start downloads it again
                Assert.Contains("version=1", Local("alriza/asset_bundle_version.txt"));
            }
        }

        [Fact]
        public void ServerMaintenanceSkipsTheUpdate()
        {
            // With ServerMaintains=1, no panel appears and no update runs. The copied v1 and its
            // dictionary (asset1) stay in use.
            WriteChannel(1);
            Run();
            Assert.Equal("Init", Application.loadedLevelName);
            Assert.True(Said("跳过资源更新"));
            Assert.Empty(panels);
            Assert.Equal("v1", Unzipped(LocalBundles + "/ui.unity3d", "ui"));
            Assert.Equal("ui.unity3d", AssetFiles.m_AssetBundleNameDic["asset1"]);
        }

        [Theory]
        [InlineData(0, "2026-12-01 10:00:00", true)]
        [InlineData(1, "2026-11-30 10:00:00", true)]
        [InlineData(1, "2026-12-01 10:00:00", false)]
        public void NewerStreamingAssetsAreCopiedAgain(int localVersion, string localTime, bool copied)
        {
            // Makes the persistent folder look like an earlier run's, with a version file of the
            // given version and time. Streaming is version 1 dated 2026-12-01 10:00:00. It is
            // copied again when the local version is lower (0) or equal with an older time, but
            // not when both match.
            Directory.CreateDirectory(root + "/persistent/asset_bundle_compressed");
            WriteVersion(Directory.CreateDirectory(root + "/persistent/alriza").FullName, localVersion, localTime, "old", "old");
            // Stopping once the version download starts is enough to see whether the copy ran.
            Run(until: () => Said("下载Version文件"));
            Assert.Equal(copied, Said("初始化 (不消耗流量)"));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReCopyButtonWipesCopiesAndUpdatesAgain(bool ok)
        {
            // The first update panel has already been answered OK by now. The stale file shows
            // whether the local bundles get wiped.
            Run(until: () => Said("加载资源列表文件"));
            File.WriteAllText(LocalBundles + "/stale.unity3d", "stale");
            scene.OnCheckReCopyAndUpdateAllABClicked();
            // The recopy warning becomes panels[1]. On OK, the wipe, copy and update run again, so
            // there are two copy lines and a third panel for the new update. On Cancel, the stale
            // file stays and the flow still ends at Init.
            Run(ok);
            Assert.Equal("Init", Application.loadedLevelName);
            Assert.Contains("如果在进入游戏时碰到长时间", panels[1]);
            Assert.Equal(ok ? 2 : 1, scene.m_TextList.lines.Count(l => l.StartsWith("初始化 (不消耗流量)")));
            Assert.Equal(ok ? 3 : 2, panels.Count);
            Assert.Equal(false == ok, File.Exists(LocalBundles + "/stale.unity3d"));
            Assert.Equal("v2", Unzipped(LocalBundles + "/ui.unity3d", "ui"));
        }

        [Fact]
        public void ReCopyDuringTheFirstCopyWaitsForIt()
        {
            // The button is pressed while the first copy is still running.
            Run(until: () => Said("初始化 (不消耗流量)"));
            scene.OnCheckReCopyAndUpdateAllABClicked();
            Run();
            Assert.Equal("Init", Application.loadedLevelName);
            List<string> lines = scene.m_TextList.lines.ToList();
            // The second copy starts only after the first pass has reached the resource-list step.
            Assert.True(lines.FindIndex(l => l.StartsWith("加载资源列表文件")) < lines.FindLastIndex(l => l.StartsWith("初始化 (不消耗流量)")));
            Assert.Equal("v2", Unzipped(LocalBundles + "/ui.unity3d", "ui"));
            Assert.Equal(File.ReadAllText(ServerBundles + "/asset_bundle_version.txt"), Local("alriza/asset_bundle_version.txt"));
        }

        [Fact]
        public void ChatListTrianglesSwapTheWidgets()
        {
            // Each triangle shows one widget and hides the other.
            scene.OnSingleTriangleClicked();
            Assert.True(scene.m_ChatList.gameObject.activeSelf);
            Assert.False(scene.m_NotifySingle.gameObject.activeSelf);
            scene.OnChatListTriangleClicked();
            Assert.False(scene.m_ChatList.gameObject.activeSelf);
            Assert.True(scene.m_NotifySingle.gameObject.activeSelf);
        }

        [Fact]
        public void ChannelSdkAnswersSetTheChannel()
        {
            // With no channel, the SDK step fails: the channel ID stays empty and the label shows
            // the SDK failure message.
            ChannelSdk.channel = null;
            Run(until: () => Said("获取渠道配置"));
            RunFor(5);
            Assert.Equal(string.Empty, DownLoadSceneManager.m_GameChannelID);
            Assert.StartsWith("SDK 初始化失败", scene.m_TextNotifyLabel.text);

            // The message splits at '|' with spaces trimmed, into the SDK channel, channel, device
            // platform and UUID in that order. After it, the stopped flow can go on to Init.
            GameObject.Find("DownLoadSceneManager").SendMessage("JCC_SdkInitSucceed", "sdk | test | device | 1234");
            Assert.Equal("sdk", DownLoadSceneManager.m_GameSDKChannelID);
            Assert.Equal("test", DownLoadSceneManager.m_GameChannelID);
            Assert.Equal("device", DownLoadSceneManager.m_DevicePlatform);
            Assert.Equal("1234", DownLoadSceneManager.m_UUID);
            Run();
            Assert.Equal("Init", Application.loadedLevelName);
        }

        [Theory]
        [InlineData(true, "1.0.0", "999", false)]
        [InlineData(true, "1.0.0", "1000", false)]
        [InlineData(true, "1.0.0", "1001", true)]
        [InlineData(true, "1001", "1002", true)]
        [InlineData(true, "1.0", "2000", false)]
        [InlineData(false, "1.0.0", "2000", false)]
        public void InstalledVersionIsComparedWithTheServers(bool formal, string installed, string server, bool update)
        {
            // An update is reported only for a formal channel. Installed "1.0.0" counts as 1000: a
            // server code of 999 or 1000 is no update, but 1001 is. "1001" against 1002 is an
            // update, and "1.0" against 2000 is not.
            UrlDefine.IsGameInFormalChannel = formal;
            UrlDefine.ApplicationVersion = installed;
            UrlDefine.VersionCode = server;
            Assert.Equal(update, DownLoadSceneManager.MakeVersionComparison());
        }

        [Fact]
        public void OneBundleIsDownloadedAndSaved()
        {
            // The URL is set directly, so the download runs without the channel step.
            UrlDefine.AssetBundleFileBaseBaseUrl = "http://127.0.0.1:" + port + "/cdn/AssetBundles/";
            bool done = false;
            scene.StartCoroutine(Download(() => done = true));
            Run(until: () => done);
            Assert.Equal("v2", Unzipped(LocalBundles + "/ui.unity3d", "ui"));
            // The missing bundle gets a 404, and nothing is saved for it.
            Assert.False(File.Exists(LocalBundles + "/missing.unity3d"));
        }

        /// <summary>
        /// Yielding each inner coroutine waits for it to finish, so the missing bundle starts only
        /// after ui. `done` fires after both.
        /// </summary>
        private IEnumerator<object> Download(Action done)
        {
            yield return scene.StartCoroutine(scene.DownLoadAssetBundleSync("ui.unity3d", true));
            yield return scene.StartCoroutine(scene.DownLoadAssetBundleSync("missing.unity3d", true));
            done();
        }
    }
}
