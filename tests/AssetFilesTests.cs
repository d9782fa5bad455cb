/*
 * Checks three AssetFiles and UrlDefine jobs: reading a version file into a dictionary and picking
 * the bundles to fetch, saving a file with or without GZip, and parsing a channel's URL config
 * into statics. It shares the Scene collection with the download scene tests because both set the
 * same UrlDefine statics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Game;
using Xunit;

namespace Tests
{
    [Collection("Scene")]
    public class AssetFilesTests
    {
        [Fact]
        public void VersionFilesGiveTheBundlesToDownload()
        {
            // A line splits at its first '=' only, so hash=x=y keeps x=y. A trailing \r is
            // dropped, and empty text gives null.
            Dictionary<string, string> oldVersion = AssetFiles.GetVersionDictionary(
                "time=2026-12-01 10:00:00\r\nzip=c\nversion=1\na.unity3d=h1,10\nb.unity3d=h2,20\n");
            Dictionary<string, string> newVersion = AssetFiles.GetVersionDictionary(
                "time=2026-12-02 10:00:00\ncount=3\nhash=x=y\nzip=c\nversion=2\na.unity3d=h1,11\nb.unity3d=h3,20\nc.unity3d=h4,30\n");
            Assert.Equal("x=y", newVersion["hash"]);
            Assert.Equal("2026-12-01 10:00:00", oldVersion["time"]);
            Assert.Null(AssetFiles.GetVersionDictionary(""));

            // Only bundle entries with a new or changed hash (the part before the comma) are
            // listed. a keeps h1 though its size goes from 10 to 11, b goes from h2 to h3, and c
            // is new. With no old dictionary, every bundle is listed.
            Assert.Equal(new[] { "b.unity3d", "c.unity3d" }, AssetFiles.NeedDownloadAssetBundle(newVersion, oldVersion));
            Assert.Equal(new[] { "a.unity3d", "b.unity3d", "c.unity3d" }, AssetFiles.NeedDownloadAssetBundle(newVersion, null));
        }

        [Fact]
        public void CompressedFilesAreSavedDecompressed()
        {
            // The nested folder doesn't exist yet, so saving must create it. Its fresh parent is
            // removed at the end.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "deep");
            byte[] content = Encoding.UTF8.GetBytes("bundle bytes");
            AssetFiles.SaveFileToLocalDisk(folder, "a.unity3d", DownloadSceneTests.Gzip(content), true);
            AssetFiles.SaveFileToLocalDisk(folder, "b.txt", content, false);
            Assert.Equal(content, File.ReadAllBytes(folder + "/a.unity3d"));
            Assert.Equal(content, File.ReadAllBytes(folder + "/b.txt"));
            Directory.Delete(Path.GetDirectoryName(folder), true);
        }

        [Fact]
        public void UrlConfigLackingAMemberThrows()
        {
            string config = "UrlSystemNotice=http://h/n.txt\nUrlServerInfo=http://h/s.txt\nAssetBundleFileBaseBaseUrl=http://h/ab/\n" +
                "AssetBundleVersionUrl=http://h/v.txt?a=b\nUrlAssetBundleNameDic=http://h/d.txt\nScriptInGameObjectInfoFileUrl=http://h/1.txt\n" +
                "ScriptVariableInfoFileUrl=http://h/2.txt\nButtonInGameObjectInfoFileUrl=http://h/3.txt\nGamePackageUrl=http://h/g.apk\n" +
                "VersionCode=1001\nServerMaintains=1\n";
            // The config lacks EnableSRDebugerByUrlPHP, so one missing key is enough to throw.
            Assert.Throws<KeyNotFoundException>(() => UrlDefine.ParseAllNeededUrlByString(config));
            Assert.Throws<KeyNotFoundException>(() => UrlDefine.ParseAllNeededUrlByString(""));
            UrlDefine.ParseAllNeededUrlByString(config + "EnableSRDebugerByUrlPHP=true\n");
            Assert.Equal("http://h/v.txt?a=b", UrlDefine.AssetBundleVersionUrl);
            Assert.Equal(1, UrlDefine.ServerMaintains);
            Assert.True(UrlDefine.EnableSRDebugerByUrlPHP);
            // ServerMaintains is static and outlives this test, so it is put back to 0.
            UrlDefine.ServerMaintains = 0;
        }
    }
}
