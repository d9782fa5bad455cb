/*
 * Prepares game resources in a startup scene and then loads the "Init" level. Start reads php.cfg
 * from StreamingAssets and shows the product logo. StartFlow then waits for a channel ID that
 * arrives through JCC_SetChannelID, posts that ID to fetch the per-channel URL set, and runs
 * UpdateGameResources. That step copies the packaged bundles and text files into
 * AssetFiles.root_dir when the local copy is missing or older, downloads and diffs the remote
 * version file, asks the player to confirm the size, and fetches the changed bundles, the manifest
 * and three info files. It then loads a logic assembly from a bundle and attaches
 * Game.LoadAssetsSync to the AssetBundleManager object. The coroutines coordinate only through
 * fields: a sticky m_Error, the -1/0/1 m_notifyResult answer from the prompt panel, and static
 * flags for the re-copy flow the player can trigger.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;

namespace Game {
    /// <summary>
    /// The public methods (panel callbacks, triangle toggles, JCC_ receivers, the re-copy button)
    /// only write fields or start coroutines. The running coroutines poll those fields, so this
    /// input reaches the flow without any direct calls between them.
    /// </summary>
    public class DownLoadSceneManager : MonoBehaviour {

        /// <summary>
        /// Filled from the second '|' field by JCC_SetChannelID. GetChannelID keeps waiting while
        /// it is empty or the literal "(null)". It is later posted as the "channel" form field and
        /// passed to the analytics init.
        /// </summary>
        [HideInInspector]
        public static string m_GameChannelID = string.Empty;

        /// <summary>
        /// First '|' field of the string handed to JCC_SetChannelID, trimmed.
        /// </summary>
        [HideInInspector]
        public static string m_GameSDKChannelID = string.Empty;

        /// <summary>
        /// Third '|' field of the SDK string; m_UUID below takes the fourth.
        /// </summary>
        [HideInInspector]
        public static string m_DevicePlatform = string.Empty;

        [HideInInspector]
        public static string m_UUID = string.Empty;

        [HideInInspector]
        public static string m_IOSAppVersion = string.Empty;
        
        /// <summary>
        /// Running log: Notify and NotifyMore add lines to it, while AppendNotify and TrimNotify
        /// edit the text at its end.
        /// </summary>
        public UITextList m_TextList;
        public UILabel m_TextNotifyLabel;
        public string m_TextNotifyNeat;                 //用这个属性进行拼接字符串，不要用Label的text属性，否则会有bug
        /// <summary>
        /// Progress bar driven through fillAmount in the 0..1 range. Each phase (copy, download,
        /// config files) restarts it from its own base, so it is not monotonic across the whole
        /// flow.
        /// </summary>
        public UI2DSprite m_Progress;

        /// <summary>
        /// m_ChatList and m_NotifySingle are swapped by the two triangle click handlers, so one of
        /// them is shown at a time.
        /// </summary>
        public UIWidget m_ChatList;
        public UIWidget m_NotifySingle;

        /// <summary>
        /// Indexed by UrlDefine.m_NameInt - 1 in ShowLogo. The ProductName key in php.cfg picks
        /// which logo and which effect to activate.
        /// </summary>
        public GameObject [] m_Logos;
        public GameObject [] m_Effects;
        public GameObject m_Panenl;
        public GameObject m_SplashContainer;
        public GameObject m_SplashBack;

        public UI2DSprite m_splash;

        /// <summary>
        /// HandleDot keeps looping for as long as this stays false.
        /// </summary>
        private bool dotEnd = false;

        /// <summary>
        /// Text shown before the download size. notifyText_2 follows the size, which is printed
        /// with one decimal, e.g. 12.34 MB becomes "12.3".
        /// </summary>
        private string notifyText_1 = "有新的资源包需要下载更新，大小为 ";
        private string notifyText_2 = " M，下载前请先确定WIFI已经连接。请注意：不更新资源将无法进入游戏！";

        /// <summary>
        /// Prompt answer: -1 while waiting, 1 after OK, 0 after Cancel. Each prompt resets it to -1
        /// before showing the panel, then polls every 0.1 s. Only one prompt can be answered at a
        /// time because they all share this field.
        /// </summary>
        private int m_notifyResult = -1;
        
        /// <summary>
        /// Set once on the first Escape release.
        /// </summary>
        private bool m_DialogShowed = false;
        
        /// <summary>
        /// Static, so the logic assembly loaded from the bundle stays available after this scene is
        /// gone. It remains null when the bundle file cannot be opened.
        /// </summary>
        public static Assembly m_assembly;

        /// <summary>
        /// Gates the three info-file downloads. It is set only when the bundle download list
        /// contains logic_script_dll.unity3d, so those files are refetched together with the logic
        /// bundle.
        /// </summary>
        private bool	b_UpdateScript				= false;
		
		public GameObject	m_notifyPanel;
		public UILabel		m_notifyTextLabel;
		
		/// <summary>
		/// Sticky failure flag. Any failed download sets it, and every caller checks it right after
		/// awaiting a step to stop the chain. Only ReCopyAndUpdateAllAssetBundle clears it, before
		/// it retries.
		/// </summary>
		private bool m_Error = false;

        /// <summary>
        /// Kept after DownloadVersionFile finishes. Later steps read its bytes, first to diff
        /// against the local version and then to save them as the new local version file. On error
        /// it is disposed and nulled.
        /// </summary>
        private WWW www_AssetBundleVersionFile;
        /// <summary>
        /// Kept so SaveDictionaryFile can store the downloaded dictionary after a successful fetch.
        /// </summary>
        private WWW www_dic_file;

        /// <summary>
        /// Becomes true when the local bundle folder or local version file is missing, when the
        /// packaged version is newer, or after the player confirms installing an old version. While
        /// true, CopyCompressedABToPersistentDataPath copies every packaged file.
        /// </summary>
        private bool m_NeedCopyABFromStreamingAssets = false;

        private bool EnableLogGameConfig = true;

        /// <summary>
        /// When true, the copy step first asks the player whether the current resources may be
        /// overwritten.
        /// </summary>
        private bool m_InstallingOldVersionApp = false;

        /// <summary>
        /// Set by CheckABUpdate only after every changed bundle downloaded without error.
        /// UpdateABRelevant uses it to decide whether to save the new version and dictionary files.
        /// </summary>
        private bool m_DownloadedAssetBundle = false;

        /// <summary>
        /// Lets only one UpdateGameResources run at a time. ReCopyAndUpdateAllAssetBundle also
        /// waits on it so it never deletes folders that an update is still writing into.
        /// </summary>
        private bool m_UpdatingGameResources = false;

        /// <summary>
        /// True while the re-copy prompt or the re-copy flow is active. StartFlow waits on it
        /// before loading Init, and the button handler uses it to ignore repeat clicks.
        /// </summary>
        private static bool m_CheckingReCopyAndUpdateAllAssetBundle = false;

        /// <summary>
        /// Forces a full copy from StreamingAssets even when the local files look current. It is
        /// set when the player confirms the re-copy prompt.
        /// </summary>
        private static bool m_NeedReCopyAndUpdateAllAssetBundle = false;
        
        /// <summary>
        /// The order matters. php.cfg must be parsed first, because ShowLogo reads m_NameInt and
        /// StartFlow posts to AllUrlInfoPHPUrl, and both values come from that file.
        /// </summary>
        private IEnumerator Start() {
            yield return StartCoroutine(LoadPHPConfig());
            ShowLogo();
            yield return StartCoroutine(Splash());
            yield return StartCoroutine(StartFlow());
        }

        /// <summary>
        /// Shows the main panel and hides both splash objects, finishing in the same frame.
        /// </summary>
        private IEnumerator Splash () {
            m_Panenl.gameObject.SetActive(true);
            m_SplashContainer.gameObject.SetActive(false);
            m_SplashBack.gameObject.SetActive(false);
            yield break;
        }

        /// <summary>
        /// The index is m_NameInt - 1, so ProductName=2 activates m_Logos[1] and m_Effects[1],
        /// provided each array has at least two entries. A missing ProductName key gives 1, which
        /// selects element 0.
        /// </summary>
        private void ShowLogo() {
            if (UrlDefine.m_NameInt - 1 < m_Logos.Length) {
                m_Logos[UrlDefine.m_NameInt - 1].SetActive(true);
            }

            if (UrlDefine.m_NameInt - 1 < m_Effects.Length) {
                m_Effects[UrlDefine.m_NameInt - 1].SetActive(true);
            }
        }

        /// <summary>
        /// Main sequence: channel ID, URL set, SDK init, config log, resource update, a short
        /// pause, the re-copy wait, then the Init level. A failure in the URL or resource step
        /// leaves the player on this scene with the last error message showing.
        /// </summary>
        private IEnumerator StartFlow () {
            Notify("获取渠道配置");
            yield return StartCoroutine(GetChannelID());
            Notify("渠道配置 " + m_GameChannelID);
            
            // Fills UrlDefine with the per-channel URLs that every later download uses, so nothing
            // else can run before it succeeds.
            yield return StartCoroutine(GetAllUrlByChannel());
            if (m_Error) {
                yield break;
            }

		    // Runs after the URL fetch because the debugger switch can also come from the server
		    // response (EnableSRDebugerByUrlPHP).
		    InitDataEyeAndSRDebugSDK();

            NotifyGameOperationMode();

            yield return StartCoroutine(UpdateGameResources());
            if (m_Error) {
                yield break;
            }

            yield return new WaitForSeconds(2);

            // If the player accepted the re-copy prompt, the flag is not cleared there and
            // ReCopyAndUpdateAllAssetBundle loads Init itself. If the player declined, the flag
            // drops and this loop moves on.
            while (m_CheckingReCopyAndUpdateAllAssetBundle) {
                yield return null;
            }

            Notify("完成");
            m_Progress.fillAmount = 1;
            
            Application.LoadLevel("Init");
        }

        /// <summary>
        /// Builds root_dir/asset_bundle_compressed/AssetBundles/&lt;platform
        /// folder&gt;/logic_script_dll.unity3d and opens it synchronously. It then reads the
        /// "Alriza_logicScript" TextAsset and loads its raw bytes as an assembly into m_assembly.
        /// </summary>
        private void GetAssembly()
        {			
			string platformFolderForAssetBundles = AssetFiles.GetPlatformFolderForAssetBundles(Application.platform);
			AssetBundle ab = null;
			string assetBundlePath = AssetFiles.root_dir + "/asset_bundle_compressed/AssetBundles/" + platformFolderForAssetBundles + "/";
			
			ab = AssetBundle.CreateFromFile(assetBundlePath + "logic_script_dll.unity3d");
			// CreateFromFile yields null when the file is absent, which leaves m_assembly
			// unchanged.
			if(ab != null)
            {
				TextAsset compiled_dll = ab.LoadAsset("Alriza_logicScript") as TextAsset;
				
				m_assembly = Assembly.Load (compiled_dll.bytes);
			}
        }

        /// <summary>
        /// Loads the logic assembly and attaches its Game.LoadAssetsSync type to the object tagged
        /// AssetBundleManager. It then waits frame by frame until UrlDefine.IsManifestFileLoaded
        /// becomes true, so the caller does not continue until that happens. Failures here are only
        /// logged and do not set m_Error.
        /// </summary>
        private IEnumerator LoadAssemblyWithAB() {
            GetAssembly();
			
            if (m_assembly == null) {
				Debug.LogError ("Alriza_logicScript assembly is null !");
			} else {
                GameObject ABMgrGO = GameObject.FindGameObjectWithTag("AssetBundleManager");

                if (ABMgrGO == null) {
                    Debug.LogError("FindGameObjectWithTag AssetBundleManager Failed ! Can't Add LoadAssetAsync Script !");
                } else {
                    // The type is looked up by its full name inside the loaded assembly, and
                    // GetType returns null when no such type exists.
                    System.Type script = m_assembly.GetType("Game.LoadAssetsSync");
                    if (script != null) {
                        ABMgrGO.AddComponent(script);
                    } else {
                        Debug.LogError ("script Game.LoadAssetsSync is null !");
                    }
                }
            }

            while (false == UrlDefine.IsManifestFileLoaded) {
                yield return null;
            }
        }

        /// <summary>
        /// Fetches the script-to-GameObject info file only when b_UpdateScript is set, and writes
        /// it uncompressed to root_dir/alriza. A failed request sets m_Error, and the caller then
        /// shows a message. When the flag is off it just yields one frame.
        /// </summary>
        private IEnumerator DownLoadAndSaveScriptInGameObjectInfoFile() {
			if (b_UpdateScript)
			{
            	string scriptInGameObjectInfoFileUrl = UrlDefine.ScriptInGameObjectInfoFileUrl;
            	WWW www = new WWW (scriptInGameObjectInfoFileUrl);

            	yield return www;
            	if (!string.IsNullOrEmpty(www.error)) {
                	www.Dispose();
                	www = null;
                	m_Error = true;
                	Debug.LogError ("Error in download script in gameobject info file !");
                	yield break;
				}
            	
				string filePath = AssetFiles.root_dir + "/alriza";
				AssetFiles.SaveFileToLocalDisk(filePath, "allScriptInGameObjectInfo.txt", www.bytes, false);

                www.Dispose();
                www = null;
			}else {
				yield return null;
			}
        }

        /// <summary>
        /// Same pattern as the previous method, for allVariableInfo.txt under root_dir/alriza.
        /// </summary>
        private IEnumerator DownLoadAndSaveScriptVariableInfoFile() {
			if (b_UpdateScript)
			{
            	string scriptVariableInfoFileUrl = UrlDefine.ScriptVariableInfoFileUrl;
            	WWW www = new WWW (scriptVariableInfoFileUrl);
            
            	yield return www;
            	if (!string.IsNullOrEmpty(www.error)) {
                	www.Dispose();
                	www = null;
                	m_Error = true;										
                	Debug.LogError ("Error in download script variable info file !");
                	yield break;
				}
                
				string filePath = AssetFiles.root_dir + "/alriza";
				AssetFiles.SaveFileToLocalDisk(filePath, "allVariableInfo.txt", www.bytes, false);

                www.Dispose();
                www = null;
			}else {
				yield return null;
			}
		}

		/// <summary>
		/// Same pattern again, for ButtonInGameObjectInfo.txt.
		/// </summary>
		private IEnumerator DownLoadAndSaveButtonInGameObjectInfoFile()
		{
			if (b_UpdateScript)
			{
				string ButtonInGameObjectInfoFileUrl = UrlDefine.ButtonInGameObjectInfoFileUrl;
            	WWW www = new WWW(ButtonInGameObjectInfoFileUrl);
            
            	yield return www;
            	if (!string.IsNullOrEmpty(www.error)) {
                	www.Dispose();
                	www = null;
                	m_Error = true;										
                	Debug.LogError("Error in download script variable info file !");
                	yield break;
				}
                
				string filePath = AssetFiles.root_dir + "/alriza";
				AssetFiles.SaveFileToLocalDisk(filePath, "ButtonInGameObjectInfo.txt", www.bytes, false);

                www.Dispose();
                www = null;
			}else {
				yield return null;
			}
		}

        /// <summary>
        /// Escape only sets m_DialogShowed the first time; no dialog is opened from here.
        /// </summary>
        void Update() {
            if (Input.GetKeyUp(KeyCode.Escape)) {
                if (!m_DialogShowed) {
                    m_DialogShowed = true;
                } 
            }
        }
        
        private void OnDestroy() {
           
        }
        
        public void OnSingleTriangleClicked () {
            m_ChatList.gameObject.SetActive(true);
            m_NotifySingle.gameObject.SetActive(false);
        }
        
        public void OnChatListTriangleClicked () {
            m_ChatList.gameObject.SetActive(false);
            m_NotifySingle.gameObject.SetActive(true);
        }
		
		/// <summary>
		/// Replaces the status label and adds a new line to the log. The text goes through
		/// m_TextNotifyNeat so that HandleDot's append and trim operate on the same string the
		/// label shows.
		/// </summary>
		private void Notify (string notify) {
            if (m_TextNotifyLabel != null) {
                m_TextNotifyNeat = notify;
                m_TextNotifyLabel.text = m_TextNotifyNeat;
            }
            if (m_TextList != null) {
                m_TextList.Add(notify);
            }
		}

        /// <summary>
        /// Adds a line to the log without touching the status label, for per-file detail under a
        /// phase heading.
        /// </summary>
        private void NotifyMore(string notify) {
            if (m_TextList != null) {
                m_TextList.Add(notify);
            }
        }

        /// <summary>
        /// Extends the current status text and the log's last line in place, e.g. one more animated
        /// dot.
        /// </summary>
        private void AppendNotify (string appended) {
            if (m_TextNotifyLabel != null) {
                m_TextNotifyNeat += appended;
                m_TextNotifyLabel.text = m_TextNotifyNeat;
            }

            if (m_TextList != null) {
                m_TextList.AppendText(appended);
            }
        }

        /// <summary>
        /// TrimEnd removes every trailing character found in t. Trimming "." from "ABC....."
        /// therefore strips all five dots at once, leaving "ABC".
        /// </summary>
        private void TrimNotify (string t) {
            if (m_TextNotifyLabel != null) {
                m_TextNotifyNeat = m_TextNotifyNeat.TrimEnd(t.ToCharArray());
                m_TextNotifyLabel.text = m_TextNotifyNeat;
            }

            if (m_TextList != null) {
                m_TextList.TrimText(t);
            }
        }
		
		/// <summary>
		/// Animates the status text. Each second it adds one dot until five are present, then
		/// removes them all, so "X" cycles X., X.., … X....., X. A later Notify replaces the text,
		/// and the cycle restarts from no dots. UpdateGameResources and DownLoadAllAssetBundle each
		/// start a loop every time they run.
		/// </summary>
		private IEnumerator HandleDot () {
			while(!dotEnd) {
				yield return new WaitForSeconds(1);
                if (m_TextNotifyNeat.IndexOf(".....") == -1) {
                    AppendNotify(".");
                } else {
                    TrimNotify(".");
                }
			}
		}
		
		/// <summary>
		/// Exceptions from the analytics exit call are caught and logged so that Application.Quit
		/// still runs.
		/// </summary>
		private void OnQuitClicked(GameObject me) {
            try {
                DataEyeCensus.GAExit();
            } catch (System.Exception ex) {
                Debug.LogError("OnQuitClicked ex " + ex);
            }
            
            Application.Quit();
        }

        //----------------------------------------------------------------------
        public void NotifyPanelOkButtonCallback() {
            // Writing 1 releases whichever prompt loop is polling m_notifyResult, and every such
            // loop treats 1 as confirm.
            m_notifyPanel.SetActive(false);
			m_notifyResult = 1;
        }
        
        //----------------------------------------------------------------------
        public void NotifyPanelCancelButtonCallback() {
            // Writing 0 releases the waiting prompt loop. The download, old-version and app-update
            // prompts quit the application on 0, while the re-copy prompt just clears its flag.
            m_notifyPanel.SetActive(false);
			m_notifyResult = 0;
        }

        /// <summary>
        /// Requests the remote bundle version file and keeps the WWW in a field, because later
        /// steps need its bytes both for the diff and for saving. On error it is disposed and
        /// nulled, and m_Error is set.
        /// </summary>
        private IEnumerator DownloadVersionFile() {
            string versionFileUrl = UrlDefine.AssetBundleVersionUrl;
            www_AssetBundleVersionFile = new WWW (versionFileUrl);

            yield return www_AssetBundleVersionFile;
            
            if (!string.IsNullOrEmpty(www_AssetBundleVersionFile.error)) {
				Debug.Log ("Error while DownloadVersionFile " + www_AssetBundleVersionFile.error);
                www_AssetBundleVersionFile.Dispose();
                www_AssetBundleVersionFile = null;
                m_Error = true;
                yield break;
            }
        }

        /// <summary>
        /// Requests the bundle name dictionary into www_dic_file. On error it disposes and nulls
        /// the WWW and sets m_Error.
        /// </summary>
        private IEnumerator DownloadDictionaryFile() {

            www_dic_file = new WWW(UrlDefine.UrlAssetBundleNameDic);
            yield return www_dic_file;

            if (!string.IsNullOrEmpty(www_dic_file.error)) {
                Debug.LogError("www_dic_file.error ： " + www_dic_file.error);
                Debug.LogError("从网络下载dict文件失败");

                www_dic_file.Dispose();
                www_dic_file = null;
                m_Error = true;
                yield break;
            }
        }

        /// <summary>
        /// Sums the sizes of the listed bundles in MB. Each dict value has the form "hash,size",
        /// with size in bytes. For example, sizes 1048576 and 524288 give 1.0 + 0.5 = 1.5. A null
        /// list returns 53.4 as is, while an empty list returns 0, which the callers treat as
        /// nothing to download.
        /// </summary>
        private float GetDownloadSize(Dictionary<string, string> dict, List<string> needDownload) {
            float allSize = 53.4f;
            
            if (null == needDownload) {
                return allSize;
            }

            allSize = 0f;
            foreach (string name in needDownload) {
                if (dict.ContainsKey(name)) {
                    string nameHash128AndSize = dict[name];
                    string[] hash128AndSize = nameHash128AndSize.Split(',');   // hash , size

                    if (2 != hash128AndSize.Length) {
                        Debug.LogError("hash128 And Size info Error AssetBundle Name : " + name);
                        Debug.LogError("hash128 And Size info Error  : " + nameHash128AndSize);
                    } else {
                        // Dividing by 1024f * 1024 converts bytes to MB in floating point, so a
                        // size of 262144 contributes 0.25 rather than being truncated to 0.
                        allSize += int.Parse(hash128AndSize[1].Trim()) / (1024f * 1024);    //转换为M为单位
                    }
                } else {
                    // Names absent from the new version dictionary, or entries without exactly one
                    // comma, are logged and add nothing to the total.
                    Debug.LogError("no " + name + " in dict");
                }
            }

            return allSize;
        }

        /// <summary>
        /// Downloads the listed bundles one after another and then the platform manifest. A failed
        /// bundle sets m_Error but the loop goes on, so the caller checks the flag once at the end.
        /// The manifest is fetched only when the list is non-empty.
        /// </summary>
        private IEnumerator DownLoadAssetBundleSync(List<string> list, bool compress) {
            if (list.Count > 0) {
				string extension = ".unity3d";

                foreach (var asset_bundle_name in list) {
					// Only the displayed name drops ".unity3d"; the request still uses the full
					// bundle name.
					string notify = asset_bundle_name;
					if (notify.Contains(extension)) {
						notify = notify.Replace(extension, string.Empty);
					}

                    NotifyMore("下载 " + notify);
                    yield return StartCoroutine(DownLoadAssetBundleSync(asset_bundle_name, compress));

                    if (m_Progress != null) {
                        // Progress is the 1-based position over the count; for example, the 3rd of
                        // 4 bundles gives 0.75. IndexOf returns the first match, so a name listed
                        // twice reports its earlier position.
                        m_Progress.fillAmount = (list.IndexOf(asset_bundle_name)+1) / (float)list.Count;
                    }
                }

                yield return StartCoroutine(DownLoadPlatformManifestFile());
            }

            // Forces a collection after the large WWW byte buffers have been released.
            System.GC.Collect();
        }
        
        /// <summary>
        /// Fetches the AssetBundle manifest. It lives at
        /// &lt;base&gt;/&lt;platform&gt;/&lt;platform&gt;, i.e. a file named after the platform
        /// folder, and is saved with compression on under the same local bundle folder.
        /// </summary>
        private IEnumerator DownLoadPlatformManifestFile() {
			string manifestUrl = UrlDefine.AssetBundleFileBaseBaseUrl + AssetFiles.GetPlatformName() + "/" + AssetFiles.GetPlatformName();
            WWW www_manifest = new WWW (manifestUrl);

            yield return www_manifest;

			if (!string.IsNullOrEmpty(www_manifest.error)) {
				Debug.LogError ("download manifest from " + manifestUrl + " error " + www_manifest.error);
                m_Error = true;
                www_manifest.Dispose();
                www_manifest = null;
                yield break;
            }
			
			string assetBundlePath = AssetFiles.root_dir + "/asset_bundle_compressed/AssetBundles/" + AssetFiles.GetPlatformName();
			AssetFiles.SaveFileToLocalDisk(assetBundlePath, AssetFiles.GetPlatformName(), www_manifest.bytes, true);
            
            www_manifest.Dispose();
            www_manifest = null;
        }

        /// <summary>
        /// Downloads one bundle from &lt;base&gt;/&lt;platform&gt;/&lt;name&gt; and saves it under
        /// root_dir/asset_bundle_compressed/AssetBundles/&lt;platform&gt;, passing the compress
        /// flag through to SaveFileToLocalDisk. On error it sets m_Error; it disposes the WWW on
        /// both paths.
        /// </summary>
        public IEnumerator DownLoadAssetBundleSync(string assetBundleName, bool compress) {
            string platformFolderForAssetBundles = AssetFiles.GetPlatformName();
			string assetBundlePath = AssetFiles.root_dir + "/asset_bundle_compressed/AssetBundles/" + platformFolderForAssetBundles;
            string assetBundleUrl = UrlDefine.AssetBundleFileBaseBaseUrl + platformFolderForAssetBundles + "/" + assetBundleName ;
            WWW www_assetBundle = new WWW (assetBundleUrl);
            
            // Wait until the bundle has finished downloading
            yield return www_assetBundle;

            if (string.IsNullOrEmpty(www_assetBundle.error)) {
                AssetFiles.SaveFileToLocalDisk(assetBundlePath, assetBundleName, www_assetBundle.bytes, compress);
            } else {
                Debug.LogError("DownLoadAssetBundleSync " + assetBundleName + " Failed ! Error : " + www_assetBundle.error);
                m_Error = true;
            }

            www_assetBundle.Dispose ();
            www_assetBundle = null;
        }

        /// <summary>
        /// Decides whether the packaged bundles must be copied to root_dir, then copies them if so.
        /// It chooses a copy when the local folder is missing (first run), when the local version
        /// file is missing, when the packaged version is newer, when an old-version install is
        /// confirmed, or when a re-copy is forced. Copy failures are only logged, never set
        /// m_Error.
        /// </summary>
        private IEnumerator CopyCompressedABToPersistentDataPath() {

            string AB_path_in_StreamingAssets = AssetFiles.AB_path_in_StreamingAssets;

            try {
                string assetBundlePathInternal = AssetFiles.root_dir + "/asset_bundle_compressed";

                // A missing folder is treated as a first launch: it is created here, and
                // everything is copied below.
                if (false == System.IO.Directory.Exists(assetBundlePathInternal)) {
                    m_NeedCopyABFromStreamingAssets = true;
                    System.IO.Directory.CreateDirectory(assetBundlePathInternal);
                } else {
                    // Get All AssetBundle file name
                    string[] allABFiles = System.IO.Directory.GetFiles(assetBundlePathInternal);
                }
            } catch (System.Exception ex) {
                Debug.LogError("create /asset_bundle_compressed failed : " + ex.StackTrace);
            }

            // The folder exists but has no local version file, so its contents cannot be trusted
            // and everything is copied again.
            if (false == m_NeedCopyABFromStreamingAssets) {
                try {
                    string ab_version_file_path = AssetFiles.root_dir + "/alriza/asset_bundle_version.txt";

                    if (false == System.IO.File.Exists(ab_version_file_path)) {
                        m_NeedCopyABFromStreamingAssets = true;
                    }
                } catch (System.Exception ex) {
                    Debug.LogError("create /asset_bundle_compressed failed : " + ex.StackTrace);
                }
            }
            
            // With both folder and version file present, only a newer packaged version (or equal
            // version with a later time) triggers a copy.
            if (false == m_NeedCopyABFromStreamingAssets) {
                yield return StartCoroutine(CheckABVersionFileVersion());
            }

            if (m_InstallingOldVersionApp) {
                yield return StartCoroutine(CheckInstallOldVersionApp());
            }
            
            if (m_NeedCopyABFromStreamingAssets || m_NeedReCopyAndUpdateAllAssetBundle) {
                bool compressed = false;
                string[] fileNames = null;
                
                // The packaged version file is read first, to get the bundle list, but it is
                // copied to root_dir/alriza only after every other file. An interrupted copy
                // therefore leaves no local version file, or the older one, and the next launch
                // decides to copy again.
                string version_file = AB_path_in_StreamingAssets + "asset_bundle_version.txt";
                WWW www_ab_version_in_streaming = null;
                
                // StreamingAssets is read through WWW because on some platforms, such as Android,
                // that folder sits inside the package and cannot be opened with System.IO.
                www_ab_version_in_streaming = new WWW(version_file);
                yield return www_ab_version_in_streaming;
                
                if (!string.IsNullOrEmpty(www_ab_version_in_streaming.error)) {
                    Debug.LogError("www_ab_version_in_streaming.error : " + www_ab_version_in_streaming.error);
                    Debug.LogError("get version file in streaming asset folder Failed!" + version_file);
                    www_ab_version_in_streaming.Dispose();
                    yield break;
                }
                
                fileNames = GetAllAssetBundleNamesInVersionFile(www_ab_version_in_streaming.text, out compressed);
                
                // An empty name list also results from a version file without a "zip" key (see
                // GetAllAssetBundleNamesInVersionFile). In that case nothing is copied.
                if (fileNames.Length == 0) {
                    Debug.LogError("no files in version!" + www_ab_version_in_streaming.text);
                    www_ab_version_in_streaming.Dispose();
                    yield break;
                }
                
                //拷贝版本文件
                string version_file_dest_path = AssetFiles.root_dir + "/alriza";
                string dest_path = AssetFiles.root_dir + "/asset_bundle_compressed/AssetBundles/" + AssetFiles.GetPlatformName();
                
                //拷贝资源文件
                Notify("初始化 (不消耗流量)");
                string extension = ".unity3d";
                for (int i = 0; i < fileNames.Length; ++i) {
                    string fileName = fileNames[i];
                    string src_file = AB_path_in_StreamingAssets + fileName;
					
					string notify = fileNames[i];
					if (notify.Contains(extension)) {
						notify = notify.Replace(extension, string.Empty);
					}
					NotifyMore("初始化 " + notify + " (不消耗流量)");
					
                    yield return StartCoroutine(CopyFileFromStreamingAssetsFolder(src_file, dest_path, fileName, compressed));
                    if (m_Progress != null) {
                        // Two extra steps are reserved for the manifest and dictionary. With 8
                        // bundles, the 3rd bundle gives 3 / 10 = 0.3 and the step after the
                        // dictionary gives 9 / 10 = 0.9.
                        m_Progress.fillAmount = (i + 1) / (fileNames.Length + 2f);
                    }

                }
                
                //拷贝平台的 manifest 文件
                string manifest_file = AB_path_in_StreamingAssets + AssetFiles.GetPlatformName();
                Notify("初始化 " + AssetFiles.GetPlatformName() + " (不消耗流量)");
                // The manifest is always written with compression on, regardless of the version
                // file's "zip" setting.
                yield return StartCoroutine(CopyFileFromStreamingAssetsFolder(manifest_file, dest_path, AssetFiles.GetPlatformName(), true));
                
                //拷贝字典文件
                string dic_file = AB_path_in_StreamingAssets + "dictionary_file.txt";
                string dic_file_dest_path = AssetFiles.root_dir + "/alriza";
                yield return StartCoroutine(CopyFileFromStreamingAssetsFolder(dic_file, dic_file_dest_path, "dictionary_file.txt"));

                if (m_Progress != null) {
                    m_Progress.fillAmount = (fileNames.Length + 1) / (fileNames.Length + 2f);
                }

                //拷贝脚本变量文件
                string scriptVariableInfoFile = AB_path_in_StreamingAssets + "allVariableInfo.txt";
                string scriptVariableInfoFileDestPath = AssetFiles.root_dir + "/alriza";
                yield return StartCoroutine(CopyFileFromStreamingAssetsFolder(scriptVariableInfoFile, scriptVariableInfoFileDestPath, "allVariableInfo.txt"));

                //拷贝脚本和游戏物体对应文件
                string scriptInGameObjectInfoFile = AB_path_in_StreamingAssets + "allScriptInGameObjectInfo.txt";
                string scriptInGameObjectInfoFileDestPath = AssetFiles.root_dir + "/alriza";
                yield return StartCoroutine(CopyFileFromStreamingAssetsFolder(scriptInGameObjectInfoFile, scriptInGameObjectInfoFileDestPath, "allScriptInGameObjectInfo.txt"));

				//拷贝Button和游戏物体信息文件
				string ButtonInGameObjectInfoFile = AB_path_in_StreamingAssets + "ButtonInGameObjectInfo.txt";
				string ButtonInGameObjectInfoFileDestPath = AssetFiles.root_dir + "/alriza";
				yield return StartCoroutine(CopyFileFromStreamingAssetsFolder(ButtonInGameObjectInfoFile, ButtonInGameObjectInfoFileDestPath, "ButtonInGameObjectInfo.txt"));

                //最后拷贝资源更新版本信息文件
                yield return StartCoroutine(CopyFileFromStreamingAssetsFolder(version_file, version_file_dest_path, "asset_bundle_version.txt"));

                if (m_Progress != null) {
                    m_Progress.fillAmount = 1;
                }
            }
        }

        /// <summary>
        /// Reads one file from StreamingAssets through WWW and writes it to dest_path/file_name. A
        /// failed read is logged only, so the copy sequence continues with the next file.
        /// compressed defaults to false, which is how the plain text files are written.
        /// </summary>
        private IEnumerator CopyFileFromStreamingAssetsFolder (string src_file, string dest_path, string file_name, bool compressed = false) {
           
            WWW www_ab = new WWW(src_file);
            yield return www_ab;

            if (string.IsNullOrEmpty(www_ab.error)) {
                AssetFiles.SaveFileToLocalDisk(dest_path, file_name, www_ab.bytes, compressed);
            } else {
                Debug.LogError("CopyFileFromStreamingAssetsFolder Failed ! dest_path " + dest_path + " src_file " + src_file);
            }
            www_ab.Dispose();
        }

        /// <summary>
        /// Returns every key of the parsed version file except the metadata keys time, count, hash,
        /// zip and version; those remaining keys are the bundle file names. isCompressed is true
        /// only when "zip" equals "c". A missing "zip" key throws inside the try, so the result is
        /// an empty array with isCompressed false. Null content also gives an empty array.
        /// </summary>
        private string[] GetAllAssetBundleNamesInVersionFile(string version_file_content, out bool isCompressed) {
            isCompressed = false;
            List<string> allABNames = new List<string>();
            try {
                if (version_file_content == null) {
                    Debug.LogError("GetAllAssetBundleNamesInVersionFile open version file failed !");
                } else {
                    Dictionary<string, string> assetInfoFromVersionFile = AssetFiles.GetVersionDictionary (version_file_content);
                    isCompressed = assetInfoFromVersionFile["zip"] == "c";
                    foreach (KeyValuePair<string, string> kvp in assetInfoFromVersionFile) {
                        if (kvp.Key == "time" || kvp.Key == "count" || kvp.Key == "hash" || kvp.Key == "zip" || kvp.Key == "version") {
                            continue;
                        }
                        
                        allABNames.Add(kvp.Key);
                    }
                }
            } catch (System.Exception ex) {
                Debug.LogError("GetAllAssetBundleNamesInVersionFile handle version file failed !" + ex);
            }
            
            return allABNames.ToArray();
        }

	    private void InitDataEyeAndSRDebugSDK() {
	        try {
	            // Analytics starts only in formal channels and receives the channel ID. The
	            // debugger starts in non-formal channels, or when it is enabled either in php.cfg
	            // or by the server.
	            if (UrlDefine.IsGameInFormalChannel) {
                    DataEyeCensus.GAInit(m_GameChannelID);
	            }

				if (false == UrlDefine.IsGameInFormalChannel || UrlDefine.EnableSRDebuger || UrlDefine.EnableSRDebugerByUrlPHP) {
	                SRDebug.Init(); 
	            }
	        } catch (System.Exception ex) {
	            Debug.LogError("InitDataEyeAndSRDebugSDK ex " + ex);
	        }
	    }

        /// <summary>
        /// Logs the active channel and the identifying segment of each configured URL into the
        /// on-screen log. Any parsing exception is caught so that a malformed URL cannot stop
        /// StartFlow.
        /// </summary>
        private void NotifyGameOperationMode() {
            LogGameConfig("渠道 " + m_GameChannelID);

            try {
                string[] param = null;

                param = UrlDefine.AllUrlInfoPHPUrl.Split('/');
                // The last path segment without its extension is logged; a final segment
                // "all_url.php" is shown as "all_url".
                LogGameConfig("配置 " + RemovePostfix(param[param.Length - 1]));

                param = UrlDefine.UrlSystemNotice.Split('/');
                LogGameConfig("配置 " + RemovePostfix(param[param.Length - 1]));

                param = UrlDefine.UrlServerInfo.Split('/');
                LogGameConfig("配置 " + RemovePostfix(param[param.Length - 1]));

                param = UrlDefine.AssetBundleFileBaseBaseUrl.Split('/');
                // A trailing slash produces an empty last segment, so the meaningful folder sits
                // third from the end. For "x/y/z/", the split gives x, y, z and "", and "y" is
                // logged.
                if (param.Length >= 3) {
                    LogGameConfig("配置 " + param [param.Length - 3]);
                }
            } catch (System.Exception ex) {
                Debug.LogError("NotifyGameOperationMode ex " + ex);
            }
        }

        /// <summary>
        /// Mirrors a config line to the Unity console when EnableLogGameConfig is on, and always
        /// adds it to the on-screen log.
        /// </summary>
        private void LogGameConfig(string content) {
            if (EnableLogGameConfig) {
                Debug.Log("O(∩_∩)O   " + content);
            }

            NotifyMore(content);
        }

        /// <summary>
        /// Posts the channel ID to AllUrlInfoPHPUrl and lets UrlDefine parse the response into the
        /// URLs used later. A network error and a parse error both set m_Error, but they show
        /// different messages: a parse failure is reported as a channel missing from the server
        /// configuration.
        /// </summary>
        private IEnumerator GetAllUrlByChannel() {
            WWWForm form = new WWWForm();
            form.AddField("Tel", "01000000000");
            form.AddField("channel", m_GameChannelID);

            using (WWW www = new WWW(UrlDefine.AllUrlInfoPHPUrl, form)) {
                yield return www;

                if (!string.IsNullOrEmpty(www.error)) {
                    Debug.LogError("error " + www.error);
                    string notify = "渠道配置有误，请检查网络连接";
                    Notify(notify);
                    m_Error = true;
                    yield break;
                }

                //解析的返回值为www.text
                try {
                    UrlDefine.ParseAllNeededUrlByString (www.text);
                } catch (System.Exception e) {
                    Debug.LogError ("渠道配置错误 " + m_GameChannelID + " " + e + "\n" + e.StackTrace);
                    string notify = "渠道 " + m_GameChannelID + " 没有配置，请检查配置";
                    Notify(notify);
                    m_Error = true;
                    yield break;
                }

                www.Dispose();
            }
        }

        /// <summary>
        /// Same request as GetAllUrlByChannel for an explicit ID, but without any status messages.
        /// An empty ID returns without setting m_Error.
        /// </summary>
        private IEnumerator RequestAllUrl(string Id) {

            if (string.IsNullOrEmpty(Id)) {
                Debug.LogError("RequestAllUrl Id is null or empty. ");
                yield break;
            }
            
            WWWForm form = new WWWForm();
            form.AddField("Tel", "01000000000");
            form.AddField("channel", Id);

            using (WWW www = new WWW(UrlDefine.AllUrlInfoPHPUrl, form)) {
                yield return www;

                if (!string.IsNullOrEmpty(www.error)) {
                    Debug.LogError("error " + www.error);
                    m_Error = true;
                    yield break;
                }

                //解析的返回值为www.text
                try {
                    UrlDefine.ParseAllNeededUrlByString (www.text);
                } catch (System.Exception e) {
                    Debug.LogError ("解析 渠道配置 失败 " + e + "\n" + e.StackTrace);
                    m_Error = true;
                    yield break;
                }

                www.Dispose();
            }
        }

        /// <summary>
        /// Returns true when the server's VersionCode is greater than the app version encoded as an
        /// integer. A three-part version is weighted 1000/100/1, so "1.2.3" becomes 1203 and
        /// "2.0.0" becomes 2000. A version without dots is parsed directly, e.g. "15" gives 15. A
        /// null VersionCode counts as 0, so no update is reported.
        /// </summary>
        public static bool MakeVersionComparison () {
            if (false == UrlDefine.IsGameInFormalChannel) {
                return false;
            }

            string currentVersion = UrlDefine.ApplicationVersion;   //比如当前的版本号为3个点的格式

            int curVersionCode = 0;
            if (currentVersion.Contains(".")) {   //比如版本号为 1.1.0 就变成 number = 1100
                string [] versionCodeArray= currentVersion.Split('.');

                // Dotted versions with anything other than exactly three parts are logged and
                // treated as up to date.
                if (3 == versionCodeArray.Length) {
                    curVersionCode += int.Parse(versionCodeArray[0]) * 1000;
                    curVersionCode += int.Parse(versionCodeArray[1]) * 100;
                    curVersionCode += int.Parse(versionCodeArray[2]) * 1;
                } else {
                    Debug.LogError("currentVersion 格式错误. " + currentVersion);
                    return false;
                }
            } else {
                curVersionCode = int.Parse(currentVersion);
            }

            int serverVersionCode = 0;
            if (null != UrlDefine.VersionCode) {
                serverVersionCode = int.Parse(UrlDefine.VersionCode);
            }

            if (serverVersionCode > curVersionCode) {
                Debug.Log("serverVersionCode " + serverVersionCode + " curVersionCode " + curVersionCode + ". Need Update Player. ");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Asks the native side through CCJ_GetChannelID, then polls every frame until
        /// m_GameChannelID holds a real value. The ID is delivered asynchronously through
        /// JCC_SetChannelID.
        /// </summary>
        private IEnumerator GetChannelID() {
			
            UrlDefine.CCJ_GetChannelID();

            while (string.IsNullOrEmpty(m_GameChannelID) || m_GameChannelID == "(null)") {
                yield return null;
			}
        }

		/// <summary>
		/// Expects at least four '|'-separated fields: SDK platform, channel, device platform and
		/// uuid. Each field is trimmed, so "a | 100 | b | c" sets the channel to "100". Fewer than
		/// four fields makes the array indexing throw before any static field is set.
		/// </summary>
		public void JCC_SetChannelID(string channelInfo) {
            string[] channelArray = channelInfo.Split('|');
            string platFormString = channelArray[0].Trim();
            string channelString = channelArray[1].Trim();
            string devicePlatForm = channelArray[2].Trim();
            string uuid = channelArray[3].Trim();

            m_GameSDKChannelID = platFormString;
			m_GameChannelID = channelString;
            m_DevicePlatform = devicePlatForm;
            m_UUID = uuid;
        }

        /// <summary>
        /// Checks the local cache against the local version file. The result is false when the
        /// version file is missing, when the folder has fewer .unity3d files than listed sizes, or
        /// when any listed bundle that exists has a different byte length. Bundles that do not
        /// exist are skipped in the length check. A mismatch between the name and size counts is
        /// logged but keeps the result true, and an exception is logged and returns the value
        /// reached so far.
        /// </summary>
        private bool CheckAssetBundleIntegrity() {
            bool abIntegrity = true;
            
            //检查本地缓存是否有asset_bundle_version.txt文件
            string assetBundlePathInternal = AssetFiles.root_dir + "/alriza/asset_bundle_version.txt";
            try {
                if (false == System.IO.File.Exists(assetBundlePathInternal)) {
                    abIntegrity = false;
                } else {
                    System.IO.StreamReader sr = new System.IO.StreamReader(assetBundlePathInternal);
                    string assetBundleVersionContent = sr.ReadToEnd();

                    bool isCompressed = true;
                    // Names and sizes come from the same dictionary and skip the same metadata
                    // keys, so index i refers to the same bundle in both arrays. The count check
                    // below guards against a malformed entry shifting them.
                    string[] abNames = GetAllAssetBundleNamesInVersionFile(assetBundleVersionContent, out isCompressed);
                    int[] abSizes = GetAssetBundleSizeByVersionFile(assetBundleVersionContent);
                    if (abNames.Length != abSizes.Length) {
                        Debug.LogError("检查 AB 完备性 !  GetAllAssetBundleNamesInVersionFile Failed or GetAssetBundleSizeByVersionFile Failed !");
                    } else {
                        //检查本地cache中的资源文件

                        string abFolderPath = AssetFiles.root_dir + "/asset_bundle_compressed/AssetBundles/" + AssetFiles.GetPlatformName() + "/";

                        string[] ABAssetFiles = System.IO.Directory.GetFiles(abFolderPath, "*.unity3d");

                        if (ABAssetFiles.Length < abSizes.Length) {
                            abIntegrity = false;
                            Debug.LogError("检查 AB 完备性 ! AB 文件数量不够 ！");
                        } else {

                            for (int i = 0; i < abNames.Length; ++i) {
                                string abPath = abFolderPath + abNames[i];

                                if (System.IO.File.Exists(abPath)) {
                                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(abPath);

                                    if (fileInfo.Length != abSizes[i]) {
                                        abIntegrity = false;
                                        Debug.LogError("检查 AB 完备性 ! AB 文件大小不一致 ！ " + abNames[i]);
                                        break;
                                    }
                                }

                            }

                        }

                    }
                }
            } catch (System.Exception ex) {
                Debug.LogError("检查 AB 完备性 !  System.Exception : " + ex.StackTrace);
            }

            return abIntegrity;
        }

        /// <summary>
        /// Recursively deletes the local bundle folder and the alriza folder, the one holding the
        /// version, dictionary and info files. This makes the next copy step treat the device as a
        /// first launch.
        /// </summary>
        private void CleanUpAllAssetBundle() {
            string assetBundlePathInternal = AssetFiles.root_dir + "/asset_bundle_compressed/";
            string alrizaPath = AssetFiles.root_dir + "/alriza/";
            
            if (System.IO.Directory.Exists(assetBundlePathInternal)) {
                System.IO.DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(assetBundlePathInternal);
                directoryInfo.Delete(true);
            }
            
            if (System.IO.Directory.Exists(alrizaPath)) {
                System.IO.DirectoryInfo directoryInfo = new System.IO.DirectoryInfo(alrizaPath);
                directoryInfo.Delete(true);
            }
            
            Debug.Log("所有的资源文件删除完成");
        }

        /// <summary>
        /// Wipes the local resources and reruns the whole resource update, then loads Init itself.
        /// Clearing m_Error first lets the rerun proceed after an earlier failure. With the folders
        /// gone and the re-copy flag set, every packaged file is copied again before the update
        /// runs.
        /// </summary>
        private IEnumerator ReCopyAndUpdateAllAssetBundle() {
            //等正在进行的资源更新结束，再删除它写入的文件夹
            while (m_UpdatingGameResources) {
                // Deleting folders while an update is still writing to them would corrupt that
                // update, so the deletion waits until the update finishes.
                yield return null;
            }
            m_Error = false;
            CleanUpAllAssetBundle();

            yield return StartCoroutine(UpdateGameResources());
            if (m_Error) {
                yield break;
            }

            Notify("完成");
            m_Progress.fillAmount = 1;

            Application.LoadLevel("Init");
        }

        /// <summary>
        /// Single-method form of the copy, app version check, bundle update, config download and
        /// assembly load. A required app update ends it right after the prompt. A failed dictionary
        /// download does not stop it; the previously saved local dictionary is loaded instead.
        /// </summary>
        private IEnumerator DownLoadAllAssetBundle() {
            
            StartCoroutine(HandleDot());

            Notify("解压缩资源 (不消耗流量)");
            yield return StartCoroutine (CopyCompressedABToPersistentDataPath());
            
            Notify("检查安装包更新");
            bool b_UpdatePlayer = MakeVersionComparison();
            if (b_UpdatePlayer) {
                Notify("需要更新安装包");
                yield return StartCoroutine(UpdatePlayer());
                yield break;
            }

            List<string> listToDownload = null;
            // ServerMaintains == 1 skips all network steps and plays with the local dictionary and
            // bundles.
            if (UrlDefine.ServerMaintains == 1) {
                AssetFiles.LoadDictionaryFileFromLocal();
                Notify("跳过资源更新");
                Debug.Log("不需要更新，使用本地资源进行游戏");
            } else {

                Notify("下载版本信息文件");
                yield return StartCoroutine(DownloadVersionFile());
                if (m_Error) {
                    Notify("下载失败，请检查网络连接");
                    yield break;
                }
				
                Notify("下载资源字典文件");
                yield return StartCoroutine(DownloadDictionaryFile());
                if (m_Error) {
                    Notify("下载失败，请检查网络连接");
                    Debug.LogWarning("error while get dictonary file");
                } else {
                    AssetFiles.SaveDictionaryFile(www_dic_file);
                }
                // Loaded on both branches above, so a failed dictionary download falls back to the
                // copy already on disk.
                AssetFiles.LoadDictionaryFileFromLocal();

                Notify("读取本地版本信息文件");
                Dictionary<string, string> oldVersion = AssetFiles.GetLocalVersionDictionary();
                if (oldVersion == null) {
                    Debug.LogError("old version error!!");
                    Notify("读取本地版本信息文件失败");
                }

                Notify("生成版本比对信息");
                string assetBundleVersionContent = System.Text.Encoding.Default.GetString(www_AssetBundleVersionFile.bytes);
                Dictionary<string, string> newVersion = AssetFiles.GetVersionDictionary(assetBundleVersionContent);
                if (newVersion == null) {
                    Debug.LogError("new version error!!");
                    Notify("读取最新的版本信息文件失败");
                }

                Notify("生成资源下载列表");
                listToDownload = AssetFiles.NeedDownloadAssetBundle(newVersion, oldVersion);

                Notify("计算需要下载的资源大小");
                float size = GetDownloadSize(newVersion, listToDownload);
                // Only a positive size shows the prompt, so an empty download list skips straight
                // to the config files.
                if (size > 0) {
                    //让玩家选择是否现在下载
                    m_notifyResult = -1;
                    m_notifyTextLabel.text = notifyText_1 + size.ToString("f1") + notifyText_2;
                    m_notifyPanel.SetActive(true);

                    while (-1 == m_notifyResult) {
                        yield return new WaitForSeconds (0.1f);
                    }

                    if (0 == m_notifyResult) {
                        Application.Quit();
                        yield break;
                    }

                    //开始下载
                    bool compress = false;
                    if (newVersion.ContainsKey("zip") && "c" == newVersion["zip"]) {
                        compress = true;
                    }

                    Notify("开始下载资源");
                    yield return StartCoroutine (DownLoadAssetBundleSync(listToDownload, compress));
                }

                m_Progress.fillAmount = 0;
                Notify("更新配置文件");

                if (UrlDefine.ServerMaintains != 1) {
                    if (listToDownload.Contains("logic_script_dll.unity3d")) {
                        b_UpdateScript = true;
                    }
    			
                    yield return StartCoroutine(DownLoadAndSaveScriptInGameObjectInfoFile());
                    if (m_Error) {
                        Notify("下载 配置文件1 失败，请检查网络连接");
                        yield break;
                    }
                    m_Progress.fillAmount = 0.25f;

                    yield return StartCoroutine(DownLoadAndSaveScriptVariableInfoFile());
                    if (m_Error) {
                        Notify("下载 配置文件2 失败，请检查网络连接");
                        yield break;
                    }
                    m_Progress.fillAmount = 0.5f;

                    yield return StartCoroutine(DownLoadAndSaveButtonInGameObjectInfoFile());
                    if (m_Error) {
                        Notify("下载 配置文件3 失败，请检查网络连接");
                        yield break;
                    }
                    m_Progress.fillAmount = 0.75f;
                }

                Notify("保存版本信息文件");
                // The new version file is saved only after all downloads succeed. An earlier
                // failure returns before this point and leaves the old version on disk, so the
                // next launch retries the same diff.
                AssetFiles.SaveVersionFile(www_AssetBundleVersionFile.bytes);
                m_Progress.fillAmount = 1;
            }
            
            yield return StartCoroutine(LoadAssemblyWithAB());
            yield return new WaitForSeconds(1);
        }

        /// <summary>
        /// Serialised by m_UpdatingGameResources, so a second caller waits for the first to finish.
        /// The flag is cleared before m_Error is checked, which lets a re-copy start even after a
        /// failed update. The logic assembly is loaded only when the update succeeded.
        /// </summary>
        private IEnumerator UpdateGameResources() {
            //同一时间只进行一次资源更新
            while (m_UpdatingGameResources) {
                yield return null;
            }
            m_UpdatingGameResources = true;
            StartCoroutine(HandleDot());
            
            yield return StartCoroutine (CopyCompressedABToPersistentDataPath());

            // During maintenance no network steps run; the dictionary already on disk is used.
            if (UrlDefine.ServerMaintains == 1) {
                AssetFiles.LoadDictionaryFileFromLocal();
                Notify("跳过资源更新");
            } else {
                yield return StartCoroutine(UpdateABRelevant());
            }
            m_UpdatingGameResources = false;
            if (m_Error) {
                yield break;
            }

            yield return StartCoroutine(LoadDllAssembly());
        }

        private IEnumerator LoadDllAssembly() {
            yield return StartCoroutine(LoadAssemblyWithAB());
            yield return new WaitForSeconds(1);
        }

        /// <summary>
        /// Runs the bundle diff and download, then the three config files. The version and
        /// dictionary files are saved only if bundles were actually downloaded. The version file is
        /// written before the dictionary, so a failed dictionary fetch still leaves the new version
        /// recorded, with m_Error set.
        /// </summary>
        private IEnumerator UpdateABRelevant() {
            if (UrlDefine.ServerMaintains == 1) {
                yield break;
            }

            yield return StartCoroutine(CheckABUpdate());
            if (m_Error) {
                yield break;
            }

            yield return StartCoroutine(DownLoadDllConfigFile());
            if (m_Error) {
                yield break;
            }

            if (m_DownloadedAssetBundle) {
                Notify("保存版本信息文件和资源列表文件");
                AssetFiles.SaveVersionFile(www_AssetBundleVersionFile.bytes);

                yield return StartCoroutine(DownloadAndSaveABDictionaryFile());
                if (m_Error) {
                    yield break;
                }
            }
            
            Notify("加载资源列表文件");
            AssetFiles.LoadDictionaryFileFromLocal();
            m_Progress.fillAmount = 1;
        }

        /// <summary>
        /// Downloads the dictionary and saves it only on success. On failure m_Error stays set for
        /// the caller.
        /// </summary>
        private IEnumerator DownloadAndSaveABDictionaryFile() {
            Notify("下载资源字典文件");
            yield return StartCoroutine(DownloadDictionaryFile());
            if (m_Error) {
                Notify("下载失败，请检查网络连接");
                Debug.LogWarning("error while get dictonary file");
            } else {
                AssetFiles.SaveDictionaryFile(www_dic_file);
            }
        }

        /// <summary>
        /// The progress bar goes from 0 to 0.25, 0.5 and 0.75 across the three files. When
        /// b_UpdateScript is off, each step only yields a frame and no file is fetched.
        /// </summary>
        private IEnumerator DownLoadDllConfigFile() {
            m_Progress.fillAmount = 0;
            Notify("更新配置文件");

            yield return StartCoroutine(DownLoadAndSaveScriptInGameObjectInfoFile());
            if (m_Error) {
                Notify("下载 配置文件1 失败，请检查网络连接");
                yield break;
            }
            m_Progress.fillAmount = 0.25f;

            yield return StartCoroutine(DownLoadAndSaveScriptVariableInfoFile());
            if (m_Error) {
                Notify("下载 配置文件2 失败，请检查网络连接");
                yield break;
            }
            m_Progress.fillAmount = 0.5f;

            yield return StartCoroutine(DownLoadAndSaveButtonInGameObjectInfoFile());
            if (m_Error) {
                Notify("下载 配置文件3 失败，请检查网络连接");
                yield break;
            }
            m_Progress.fillAmount = 0.75f;
        }

        /// <summary>
        /// Diffs the remote version file against the local one, prices the changed bundles, asks
        /// the player, and downloads them. A zero or negative size returns early with
        /// m_DownloadedAssetBundle left false. Cancel quits the application, and a download error
        /// sets m_Error, both before any flag is set.
        /// </summary>
        private IEnumerator CheckABUpdate() {
            List<string> listToDownload = null;

            Notify("下载Version文件");
            yield return StartCoroutine(DownloadVersionFile());
            if (m_Error) {
                Notify("下载失败，请检查网络连接");
                yield break;
            }

            Notify("生成版本比对信息");
            // Decoded with the platform default encoding; the same bytes are saved unchanged
            // later.
            string assetBundleVersionContent = System.Text.Encoding.Default.GetString(www_AssetBundleVersionFile.bytes);
            Dictionary<string, string> newVersion = AssetFiles.GetVersionDictionary(assetBundleVersionContent);
            if (newVersion == null) {
                Debug.LogError("new version error!!");
                Notify("读取最新的版本信息文件失败");
            }

            Notify("读取本地版本信息文件");
            Dictionary<string, string> oldVersion = AssetFiles.GetLocalVersionDictionary();
            if (oldVersion == null) {
                Debug.LogError("old version error!!");
                Notify("读取本地版本信息文件失败");
            }
            
            Notify("生成资源下载列表");
            listToDownload = AssetFiles.NeedDownloadAssetBundle(newVersion, oldVersion);

            Notify("计算需要下载的资源大小");
            float size = GetDownloadSize(newVersion, listToDownload);
            if (size <= 0) {
                yield break;
            }

            //让玩家选择是否现在下载
            m_notifyResult = -1;
            m_notifyTextLabel.text = notifyText_1 + size.ToString("f1") + notifyText_2;
            m_notifyPanel.SetActive(true);

            while (-1 == m_notifyResult) {
                yield return new WaitForSeconds (0.1f);
            }

            if (0 == m_notifyResult) {
                Application.Quit();
                yield break;
            }

            //开始下载
            bool compress = false;
            // A "zip" value of "c" in the new version file means the bundles are stored compressed
            // locally.
            if (newVersion.ContainsKey("zip") && "c" == newVersion["zip"]) {
                compress = true;
            }

            Notify("开始下载资源");
            yield return StartCoroutine (DownLoadAssetBundleSync(listToDownload, compress));
            if (m_Error) {
                Notify("下载失败，请检查网络连接");
                yield break;
            }

            // b_UpdateScript is set only after the bundles arrived, so the config files that
            // follow are fetched only for a successful logic bundle update.
            if (listToDownload.Contains("logic_script_dll.unity3d")) {
                b_UpdateScript = true;
            }

            m_DownloadedAssetBundle = true;
        }

        /// <summary>
        /// Collects the byte sizes from the "hash,size" values of the non-metadata keys, e.g.
        /// "h,2048" gives 2048. Malformed values are logged and left out, which makes the result
        /// shorter than the name list returned for the same content.
        /// </summary>
        private int[] GetAssetBundleSizeByVersionFile(string versionFileContent) {
            List<int> allSizeInfo = new List<int> ();
            
            if (string.IsNullOrEmpty(versionFileContent)) {
                Debug.LogError("GetAssetBundleSizeByVersionFile Failed ! versionFileContent is null !");
            } else {
                Dictionary<string, string> assetInfoFromVersionFile = AssetFiles.GetVersionDictionary(versionFileContent);
                foreach(KeyValuePair<string, string> kv in assetInfoFromVersionFile) {
                    if (kv.Key == "time" || kv.Key == "count" || kv.Key == "hash" || kv.Key == "zip" || kv.Key == "version") {
                        continue;
                    }
                    
                    string[] abHash_abSize = kv.Value.Split(',');
                    
                    if (2 == abHash_abSize.Length) {
                        allSizeInfo.Add(int.Parse(abHash_abSize[1].Trim()));
                    } else {
                        Debug.LogError("Error AB Info : " + kv.Value);
                    }
                }
            }
            return allSizeInfo.ToArray ();
        }
        
        //CheckAppUpdate
        private IEnumerator CheckAppUpdate() {
            // Outside formal channels no app update is checked.
            if (false == UrlDefine.IsGameInFormalChannel) {
                yield break;
            }
            
            Notify("检查安装包更新");
            bool b_UpdatePlayer = MakeVersionComparison();
            if (b_UpdatePlayer) {
                Notify("需要更新安装包");
                yield return StartCoroutine(UpdatePlayer());
                yield break;
            }
        }
        
        /// <summary>
        /// Shows the mandatory update prompt in formal channels only. Cancel quits; OK hands
        /// GamePackageUrl to CCJ_UpdatePlayer. The coroutine then ends, and the callers stop their
        /// flow after it.
        /// </summary>
        private IEnumerator UpdatePlayer() {
            if (false == UrlDefine.IsGameInFormalChannel) {
                yield break;
            }
            
            //让玩家选择是否现在下载
            string notifyText = "有新的版本可以下载，请点击 [b]确认[/b] 按钮前往应用商店下载更新游戏。此次更新为必需更新，不更新将无法进入游戏，你也可以点击 [b]取消[/b] 按钮退出游戏。";
            
            m_notifyResult = -1;
            m_notifyTextLabel.text = notifyText;
            m_notifyPanel.SetActive(true);
            
            while (-1 == m_notifyResult) {
                yield return new WaitForSeconds (0.1f);
            }
            
            if (0 == m_notifyResult) {
                Application.Quit();
            } else {
                UrlDefine.CCJ_UpdatePlayer(UrlDefine.GamePackageUrl);
            }
        }

        private IEnumerator CheckABVersionFileVersion() {
            // The local (alriza) version is read before the packaged one; both dictionaries must
            // contain "version", and also "time" when the versions are equal.
            Dictionary<string, string> alrizaFolderVersion = AssetFiles.GetLocalVersionDictionary();

            string streamingAssetsFolderVersionFilePath = AssetFiles.AB_path_in_StreamingAssets + "asset_bundle_version.txt";
            
            Debug.Log("CheckABVersionFileVersion " + streamingAssetsFolderVersionFilePath);
            
            string versionContent = string.Empty;
            using (WWW www = new WWW(streamingAssetsFolderVersionFilePath)) {
                yield return www;

                // A read failure only shows a message and leaves m_NeedCopyABFromStreamingAssets
                // unchanged, so the existing local files are kept.
                if (!string.IsNullOrEmpty(www.error)) {
                    Notify("读取本地版本信息文件失败");
                    Debug.LogError("www.error : " + www.error);
                    yield break;
                }

                versionContent = www.text;
            }

            Dictionary<string, string> streamingAssetsFolderVersion = null;
            if (false == string.IsNullOrEmpty(versionContent)) {
                streamingAssetsFolderVersion = AssetFiles.GetVersionDictionary(versionContent);
            } else {
                Notify("读取本地版本信息文件失败");
                Debug.LogError("versionContent is null or empty. ");
                yield break;
            }
            
            if (streamingAssetsFolderVersion == null) {
                Notify("解析本地版本信息文件失败");
                Debug.LogError("streamingAssetsFolderVersion is null");
                yield break;
            }
            
            string alrizaFolderABVersion = alrizaFolderVersion["version"];
            string streamingAssetsFolderABVersion = streamingAssetsFolderVersion["version"];
            
            int alrizaFolderABVersionCode = int.Parse(alrizaFolderABVersion.Trim());
            int streamingAssetsFolderABVersionCode = int.Parse(streamingAssetsFolderABVersion.Trim());
            
            // A higher packaged version forces a full copy; for example, local 5 and packaged 6. A
            // lower packaged version keeps the local files, which may have been updated from the
            // network.
            if (streamingAssetsFolderABVersionCode > alrizaFolderABVersionCode) {
                m_NeedCopyABFromStreamingAssets = true;
                
                Debug.Log("alrizaFolderABVersionCode " + alrizaFolderABVersionCode);
                Debug.Log("streamingAssetsFolderABVersionCode " + streamingAssetsFolderABVersionCode);
                Debug.Log("需要重新拷贝所有的资源 1");
                
            } else if (streamingAssetsFolderABVersionCode == alrizaFolderABVersionCode) {
                
                DateTime alrizaFolderVersionTime = DateTime.Parse(alrizaFolderVersion["time"]);
                DateTime streamingAssetsFolderVersionTime = DateTime.Parse(streamingAssetsFolderVersion["time"]);
                
                // With equal versions the build times decide. A negative result means the local
                // time is earlier than the packaged one, so the packaged files are newer and are
                // copied.
                int compareResult = DateTime.Compare(alrizaFolderVersionTime, streamingAssetsFolderVersionTime);
                
                if (compareResult < 0) {
                    m_NeedCopyABFromStreamingAssets = true;
                    
                    Debug.Log("alrizaFolderVersionTime " + alrizaFolderVersionTime);
                    Debug.Log("streamingAssetsFolderVersionTime " + streamingAssetsFolderVersionTime);
                    Debug.Log("需要重新拷贝所有的资源 2");
                }
            }
        }
        
        /// <summary>
        /// Asks before overwriting newer resources with an older install. Cancel quits; OK clears
        /// the flag and forces a full copy from StreamingAssets.
        /// </summary>
        private IEnumerator CheckInstallOldVersionApp() {
            m_notifyResult = -1;
            m_notifyTextLabel.text = "正在安装旧版本，继续安装将覆盖现在版本的资源。是否继续？";
            m_notifyPanel.SetActive(true);
            
            while(-1 == m_notifyResult) {
                yield return new WaitForSeconds (0.1f);
            }
            
            if (0 == m_notifyResult ) {
                Application.Quit();
                yield break;
            }
            
            m_InstallingOldVersionApp = false;
            m_NeedCopyABFromStreamingAssets = true;
        }

        /// <summary>
        /// Offers to wipe and re-copy all resources. OK sets the forced re-copy flag and runs
        /// ReCopyAndUpdateAllAssetBundle, which leaves m_CheckingReCopyAndUpdateAllAssetBundle set.
        /// Cancel clears that flag so StartFlow can continue to Init.
        /// </summary>
        private IEnumerator CheckReCopyAndUpdateAllAssetBundle() {
            m_notifyResult = -1;
            m_notifyTextLabel.text = "如果在进入游戏时碰到长时间 [b]卡住[/b] 的问题，请点击 [b]确认[/b] 按钮；游戏将重新解压缩资源（不消耗流量）";
            m_notifyPanel.SetActive(true);
            
            while(-1 == m_notifyResult) {
                yield return new WaitForSeconds (0.1f);
            }
            
            if (1 == m_notifyResult) {
                m_NeedReCopyAndUpdateAllAssetBundle = true;
                yield return StartCoroutine(ReCopyAndUpdateAllAssetBundle());
            } else {
                m_CheckingReCopyAndUpdateAllAssetBundle = false;
            }
        }

        /// <summary>
        /// After the delay it answers the open prompt as if OK had been pressed, and hides the
        /// panel.
        /// </summary>
        private IEnumerator NewWaitForSeconds(float seconds) {
            yield return new WaitForSeconds(seconds);
            m_notifyResult = 1;
            m_notifyPanel.SetActive(false);
        }

        public void OnCheckReCopyAndUpdateAllABClicked() {
            // Ignores clicks while a re-copy prompt or re-copy is already active, so only one
            // instance runs.
            if (m_CheckingReCopyAndUpdateAllAssetBundle == false) {
                m_CheckingReCopyAndUpdateAllAssetBundle = true;
                StartCoroutine(CheckReCopyAndUpdateAllAssetBundle());
            } 
        }

        /// <summary>
        /// Static so other code can change the re-copy state without holding this component.
        /// </summary>
        public static void SetCheckingReCopyAndUpdateAllAssetBundle(bool checking) {
            m_CheckingReCopyAndUpdateAllAssetBundle = checking;
        }

        public static void SetNeedReCopyAndUpdateAllAssetBundle(bool need) {
            m_NeedReCopyAndUpdateAllAssetBundle = need;
        }

        /// <summary>
        /// Parses StreamingAssets/php.cfg, one key=value per line, into UrlDefine settings.
        /// AllUrlInfoPHPUrl, ClientID and FormalChannel are required. ProductName defaults to 1 and
        /// EnableSRDebuger to false. Any exception, including a missing required key, a duplicate
        /// key or a bad bool, logs and stops the parse, leaving the assignments not yet made at
        /// their previous values.
        /// </summary>
        private IEnumerator LoadPHPConfig() {
            string configFilePath = UrlDefine.StreamingAssetsPath + "/php.cfg";
            Dictionary<string, string> configDictionary = new Dictionary<string, string>();
            WWW www = new WWW(configFilePath);
            yield return www;
            try
            {
                if (false == string.IsNullOrEmpty (www.error)) {
                    Debug.LogError("Can not find config file, options set to initial value");
                } else {
                    string content = www.text;

                    if(false == string.IsNullOrEmpty(content)) {
                        // Trim on each key and value also removes the '\r' left by Windows line
                        // endings after splitting on "\n".
                        string[] lines = content.Split(new string[]{"\n"}, StringSplitOptions.RemoveEmptyEntries);
                            
                        for(int i = 0; i < lines.Length; ++i) {
                            
                            if(false == string.IsNullOrEmpty(lines[i])) {
                                // Empty parts are removed, so a value containing '=' (e.g.
                                // "k=a=b") yields three parts and is skipped; so is a line with
                                // nothing after '='.
                                string[] key_value = lines[i].Split(new string[]{"="}, StringSplitOptions.RemoveEmptyEntries);
                                
                                if(2 != key_value.Length) {
                                    Debug.LogError("error in dict content " + key_value);
                                } else {
                                    // Dictionary.Add throws on a duplicate key, and the catch
                                    // below then ends the whole parse.
                                    configDictionary.Add(key_value[0].Trim(), key_value[1].Trim());
                                }
                            }
                        }
                    }

                    //config from local file
                    UrlDefine.ApplicationVersion = Application.version;

                    UrlDefine.AllUrlInfoPHPUrl = configDictionary["AllUrlInfoPHPUrl"];

                    UrlDefine.ClientID = configDictionary["ClientID"];

                    UrlDefine.IsGameInFormalChannel = bool.Parse(configDictionary["FormalChannel"]);
                    // ProductName selects the logo and effect, e.g. 2 activates the second of each
                    // in ShowLogo.
                    UrlDefine.m_NameInt = configDictionary.ContainsKey("ProductName") ? Convert.ToInt32(configDictionary["ProductName"]) : 1;

                    UrlDefine.EnableSRDebuger = configDictionary.ContainsKey("EnableSRDebuger") ? bool.Parse(configDictionary["EnableSRDebuger"]) : false;
                }
            } catch (System.Exception e) {
                Debug.LogError("LoadPHPConfig Exception 1 : " + e);
                Debug.LogError ("LoadPHPConfig Exception 2 : " + e.StackTrace);
                
                www.Dispose ();
                www = null;
                yield break;
            }
                        
            www.Dispose();            
            www = null;
            Debug.Log ("LoadPHPConfig Done! ");
        }

        /// <summary>
        /// Cuts at the last dot, so "a.b.php" becomes "a.b"; a string without a dot is returned
        /// unchanged.
        /// </summary>
        public string RemovePostfix(string originString) {
            if (originString.Contains(".")) {
                int lastDotIndex = originString.LastIndexOf(".");
                originString = originString.Substring(0, lastDotIndex);
            }
            return originString;
        }

        /// <summary>
        /// The SDK init string has the same '|' format as the channel info, so it is parsed by
        /// JCC_SetChannelID.
        /// </summary>
        public void JCC_SdkInitSucceed(string initStr) {
            JCC_SetChannelID(initStr);
        }
        
        /// <summary>
        /// This path leaves m_GameChannelID unset, so GetChannelID keeps waiting after the failure
        /// message is shown.
        /// </summary>
        public void JCC_SdkInitFailed(string initStr) {
            Debug.LogError ("SDK Init Failed !");
            Notify("SDK 初始化失败");
        }
    }
}
