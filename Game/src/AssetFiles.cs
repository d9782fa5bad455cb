/*
 * Keeps the asset-bundle state under the persistent data folder: it writes files there, optionally
 * inflating GZip, reads them back as key=value dictionaries, and works out which bundles to fetch.
 * GetVersionDictionary is the one parser for the version file, the dictionary file and, through
 * UrlDefine, the server's URL list. NeedDownloadAssetBundle compares a new version dictionary with
 * an old one such as GetLocalVersionDictionary returns. LoadDictionaryFileFromLocal reads the file
 * that SaveDictionaryFile writes and replaces the shared m_AssetBundleNameDic with its contents.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Game {
    // 本地资源文件：版本信息文件、资源字典文件和 AssetBundle 的读写
    public static class AssetFiles {

        //资源名 -> AssetBundle 名，游戏的加载器使用
        public static Dictionary<string, string> m_AssetBundleNameDic = new Dictionary<string, string>();

        public static string root_dir {
            get { return Application.persistentDataPath; }
        }

        public static string AB_path_in_StreamingAssets {
            get { return UrlDefine.StreamingAssetsPath + "/AssetBundles/" + GetPlatformName() + "/"; }
        }

        public static string GetPlatformFolderForAssetBundles(RuntimePlatform platform) {
            switch (platform) {
            case RuntimePlatform.Android:
                return "Android";
            case RuntimePlatform.IPhonePlayer:
                return "iOS";
            case RuntimePlatform.WindowsPlayer:
                return "Windows";
            case RuntimePlatform.OSXPlayer:
                return "OSX";
            case RuntimePlatform.LinuxPlayer:
                return "Linux";
            default:
                // Any platform not listed above gets null.
                return null;
            }
        }

        public static string GetPlatformName() {
            return GetPlatformFolderForAssetBundles(Application.platform);
        }

        //compressed 为 true 时 bytes 是 GZip 数据，解压后写入
        public static void SaveFileToLocalDisk(string path, string fileName, byte[] bytes, bool compressed) {
            // CreateDirectory makes any missing parent folders and does nothing if the folder
            // exists, so the write below does not fail for a missing folder.
            Directory.CreateDirectory(path);
            string filePath = path + "/" + fileName;

            if (compressed) {
                // The whole GZip stream is inflated straight into the file; File.Create truncates
                // an earlier file of that name, and bytes that are not GZip make the copy throw
                // InvalidDataException.
                using (GZipStream gzip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
                using (FileStream file = File.Create(filePath)) {
                    gzip.CopyTo(file);
                }
            } else {
                File.WriteAllBytes(filePath, bytes);
            }
        }

        //每行 key=value，在第一个 = 处分开
        public static Dictionary<string, string> GetVersionDictionary(string content) {
            // Null or empty content gives null, not an empty dictionary, so callers that need a
            // dictionary add ?? themselves.
            if (string.IsNullOrEmpty(content)) {
                return null;
            }

            Dictionary<string, string> dict = new Dictionary<string, string>();
            // Splits on '\n' only; a '\r' left by CRLF endings is removed by the Trim calls below,
            // and blank lines are dropped.
            string[] lines = content.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines) {
                int index = line.IndexOf('=');
                // index > 0 skips lines with no '=' and lines that start with it; a later
                // duplicate key overwrites the earlier one. E.g. "ui.unity3d = 9f3a,2048" gives
                // key "ui.unity3d" and value "9f3a,2048", and "a=b=c" gives key "a" and value
                // "b=c".
                if (index > 0) {
                    dict[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                }
            }
            return dict;
        }

        public static Dictionary<string, string> GetLocalVersionDictionary() {
            string versionFilePath = root_dir + "/alriza/asset_bundle_version.txt";
            // With no version file the result is null, which NeedDownloadAssetBundle treats as
            // every bundle needing a download.
            if (false == File.Exists(versionFilePath)) {
                return null;
            }
            return GetVersionDictionary(File.ReadAllText(versionFilePath));
        }

        public static void SaveVersionFile(byte[] bytes) {
            SaveFileToLocalDisk(root_dir + "/alriza", "asset_bundle_version.txt", bytes, false);
        }

        //新版本里 hash 变了或者旧版本里没有的 AssetBundle；没有旧版本时全部下载
        public static List<string> NeedDownloadAssetBundle(Dictionary<string, string> newVersion, Dictionary<string, string> oldVersion) {
            List<string> needDownload = new List<string>();
            if (null == newVersion) {
                return needDownload;
            }

            foreach (KeyValuePair<string, string> kv in newVersion) {
                // These header keys are not bundle names, so they are never listed.
                if (kv.Key == "time" || kv.Key == "count" || kv.Key == "hash" || kv.Key == "zip" || kv.Key == "version") {
                    continue;
                }

                string oldHashAndSize = null;
                // Only the text before the first comma is compared; anything after it is ignored.
                // E.g. old "9f3a,2048" and new "9f3a,4096" match and nothing is listed, while a
                // key absent from oldVersion is always listed. Bundles found only in oldVersion
                // are not reported.
                if (null == oldVersion || false == oldVersion.TryGetValue(kv.Key, out oldHashAndSize)
                    || oldHashAndSize.Split(',')[0].Trim() != kv.Value.Split(',')[0].Trim()) {
                    needDownload.Add(kv.Key);
                }
            }
            return needDownload;
        }

        public static void SaveDictionaryFile(WWW www) {
            SaveFileToLocalDisk(root_dir + "/alriza", "dictionary_file.txt", www.bytes, false);
        }

        public static void LoadDictionaryFileFromLocal() {
            string dictionaryFilePath = root_dir + "/alriza/dictionary_file.txt";
            if (false == File.Exists(dictionaryFilePath)) {
                // A missing file only logs; m_AssetBundleNameDic keeps whatever it held before.
                Debug.LogError("no dictionary file " + dictionaryFilePath);
                return;
            }
            // An empty file makes the parser return null, so ?? keeps the field non-null; the old
            // dictionary is replaced, not merged.
            m_AssetBundleNameDic = GetVersionDictionary(File.ReadAllText(dictionaryFilePath)) ?? new Dictionary<string, string>();
        }
    }
}
