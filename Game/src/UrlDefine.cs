/*
 * Holds startup settings as static fields that the rest of the game reads: local values from
 * php.cfg and the per-channel URLs that ParseAllNeededUrlByString takes from the PHP server's
 * key=value reply, parsed by AssetFiles.GetVersionDictionary under the same line rules.
 * StreamingAssetsPath is the form of the StreamingAssets folder that WWW loads, and AssetFiles
 * builds its bundle path on it.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Game {
    // 启动时需要的配置和地址：php.cfg 里的本地配置，以及 PHP 服务器按渠道返回的地址
    public static class UrlDefine {

        //config from local file (php.cfg)
        public static string ApplicationVersion;
        public static string AllUrlInfoPHPUrl;
        public static string ClientID;
        public static bool IsGameInFormalChannel = false;
        public static int m_NameInt = 1;
        public static bool EnableSRDebuger = false;

        //游戏逻辑加载完 manifest 文件后设置
        public static bool IsManifestFileLoaded = false;

        //config from the PHP server, one set per channel
        public static string UrlSystemNotice;
        public static string UrlServerInfo;
        public static string AssetBundleFileBaseBaseUrl;
        public static string AssetBundleVersionUrl;
        public static string UrlAssetBundleNameDic;
        public static string ScriptInGameObjectInfoFileUrl;
        public static string ScriptVariableInfoFileUrl;
        public static string ButtonInGameObjectInfoFileUrl;
        public static string GamePackageUrl;
        public static string VersionCode;
        public static int ServerMaintains = 0;
        public static bool EnableSRDebugerByUrlPHP = false;

        //WWW 读取 StreamingAssets 用的地址，Android 上本身就是 URL
        public static string StreamingAssetsPath {
            get {
                if (Application.platform == RuntimePlatform.Android) {
                    return Application.streamingAssetsPath;
                }
                return "file://" + Application.streamingAssetsPath;
            }
        }

        //每行 Name=value；缺少任何一项都会抛出异常（渠道没有配置）
        public static void ParseAllNeededUrlByString(string content) {
            // Null or empty content becomes an empty dictionary, so the first lookup throws
            // KeyNotFoundException. Fields are set in this order, so a missing key leaves the
            // fields before it updated and those after it unchanged.
            Dictionary<string, string> urls = AssetFiles.GetVersionDictionary(content) ?? new Dictionary<string, string>();

            UrlSystemNotice = urls["UrlSystemNotice"];
            UrlServerInfo = urls["UrlServerInfo"];
            AssetBundleFileBaseBaseUrl = urls["AssetBundleFileBaseBaseUrl"];
            AssetBundleVersionUrl = urls["AssetBundleVersionUrl"];
            UrlAssetBundleNameDic = urls["UrlAssetBundleNameDic"];
            ScriptInGameObjectInfoFileUrl = urls["ScriptInGameObjectInfoFileUrl"];
            ScriptVariableInfoFileUrl = urls["ScriptVariableInfoFileUrl"];
            ButtonInGameObjectInfoFileUrl = urls["ButtonInGameObjectInfoFileUrl"];
            GamePackageUrl = urls["GamePackageUrl"];
            VersionCode = urls["VersionCode"];
            // int.Parse throws FormatException for a non-number; bool.Parse accepts only "true" or
            // "false" in any letter case, so "1" or "yes" throws as well.
            ServerMaintains = int.Parse(urls["ServerMaintains"]);
            EnableSRDebugerByUrlPHP = bool.Parse(urls["EnableSRDebugerByUrlPHP"]);
        }

        //向设备的渠道 SDK 要渠道号，结果通过 JCC_SdkInitSucceed / JCC_SdkInitFailed 返回
        public static void CCJ_GetChannelID() {
            ChannelSdk.GetChannelID();
        }

        //前往安装包的下载页面
        public static void CCJ_UpdatePlayer(string url) {
            Application.OpenURL(url);
        }
    }
}
